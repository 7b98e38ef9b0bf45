using LorreVex.Engine.Catalog;
using LorreVex.Engine.Records;

namespace LorreVex.Engine.Reference;

/// <summary>
/// Layout builder shared between the read-side page packer and the
/// write-side maintenance engine. Produces the canonical mapping from
/// a <see cref="SqlTable"/>'s SQL columns to the on-disk physical
/// columns (fixed region, variable region, null bitmap, uniquifier).
/// </summary>
public static class LayoutBuilder
{
    /// <summary>
    /// Build a physical layout (fixed + variable + null bitmap +
    /// uniquifier metadata) from a column list. When the clustered
    /// index is non-unique, the uniquifier comes first; the clustered
    /// key columns follow (in clustered-index ordinal order), then the
    /// remaining non-computed columns by ColumnId order.
    /// </summary>
    public static List<PhysicalColumn> Build(
        IReadOnlyList<SqlColumn> columns,
        IReadOnlyList<int>? clusteredKey = null,
        bool clusteredUnique = true)
    {
        // Build the orderings: when the clustered index is non-unique
        // we synthesize a "uniquifier" pseudo-column, followed by the
        // clusteredKey columns (in index order) and the remaining
        // columns by ColumnId.
        var ordering = new List<(SqlColumn? col, bool isUniquifier)>();
        // A null or empty key counts as no clustered key, and then no uniquifier is added even if
        // clusteredUnique is false.
        bool hasKey = clusteredKey is not null && clusteredKey.Count > 0;
        if (hasKey && !clusteredUnique)
        {
            // The uniquifier goes in ahead of the key columns.
            ordering.Add((null, true));
        }
        if (hasKey)
        {
            foreach (int colId in clusteredKey!)
            {
                SqlColumn? c = columns.FirstOrDefault(c => c.ColumnId == colId);
                // Key column ids that match no column are dropped without error.
                if (c is not null) ordering.Add((c, false));
            }
        }
        // Store all non-computed user columns (fixed and variable).
        foreach (SqlColumn c in columns.OrderBy(c => c.ColumnId))
        {
            if (c.IsComputed) continue;
            // Key columns were already placed, so this skips them to avoid adding them twice.
            if (!ordering.Any(o => o.col?.ColumnId == c.ColumnId))
                ordering.Add((c, false));
        }

        var layout = new List<PhysicalColumn>();
        // Fixed columns are packed in order with no padding. An int then a bigint land at 4 and 8,
        // and the region ends at 16.
        int fixedOffset = 4;                  // fixed region starts at offset 4
        int variableSlot = 0;
        int nullOrdinal = 0;
        int bitPackOffset = -1;               // start offset of bit pack
        // Starting at 8 makes the first bit column open a new byte. Up to eight bit columns then
        // share that byte, so nine bit columns take two bytes.
        int bitPackBitsUsed = 8;              // start "full" so first bit triggers byte alloc
        foreach (var (col, isUniquifier) in ordering)
        {
            // Every entry in the ordering takes the next null ordinal, including the uniquifier,
            // so null bits are 1-based in layout order.
            nullOrdinal++;
            if (isUniquifier)
            {
                // The uniquifier is added before anything else, so when present it always takes
                // variable slot 1.
                layout.Add(new PhysicalColumn
                {
                    RowsetColumnId  = 0,
                    ColumnId        = 0,
                    TypeId          = SqlTypeId.Int,
                    MaxLength       = 4,
                    LeafOffset      = (short)(-(++variableSlot)),   // encoded as variable-pointer slot
                    NullBit         = nullOrdinal,
                    IsUniqueifier   = true,
                });
                continue;
            }
            SqlColumn c = col!;
            short leafOffset;
            int   bitPosition = 0;
            if (c.TypeId == SqlTypeId.Bit)
            {
                if (bitPackBitsUsed == 8)
                {
                    bitPackOffset = fixedOffset;
                    fixedOffset++;
                    bitPackBitsUsed = 0;
                }
                leafOffset = (short)bitPackOffset;
                bitPosition = bitPackBitsUsed++;
            }
            else
            {
                int size = ValueDecoder.FixedSize(c.TypeId, c.MaxLength, c.Precision, c.Scale);
                // A MaxLength of -1 always goes to the variable region, even when FixedSize
                // reports a positive size. A size of 0 does as well.
                if (size > 0 && c.MaxLength != -1)
                {
                    leafOffset = (short)fixedOffset;
                    fixedOffset += size;
                }
                else
                {
                    // Variable columns store a negative slot number instead of an offset, so the
                    // first is -1 and the second is -2. Readers tell fixed from variable by the
                    // sign.
                    leafOffset = (short)(-(++variableSlot));   // negative = slot index
                }
            }
            layout.Add(new PhysicalColumn
            {
                RowsetColumnId = c.ColumnId,
                ColumnId       = c.ColumnId,
                TypeId         = c.TypeId,
                MaxLength      = c.MaxLength,
                Precision      = c.Precision,
                Scale          = c.Scale,
                LeafOffset     = leafOffset,
                NullBit        = nullOrdinal,
                BitPosition    = bitPosition,
                CollationId    = c.CollationId,
            });
        }
        return layout;
    }

    /// <summary>Wrapper for the most common call site: a catalog
    /// <see cref="SqlTable"/> with the standard clustered-index sniff.</summary>
    public static List<PhysicalColumn> ForTable(SqlTable t)
    {
        // Find the clustered index. IndexId = 1, Type = 1.
        var ci = t.Indexes.FirstOrDefault(c => c.IndexId == 1 && c.Type == 1);
        // Pass the CI's IsUnique flag so the uniquifier gets spliced
        // when the key isn't unique.
        var ciOrder = ci?.Columns.Where(c => !c.Item3).Select(c => c.Item1).ToList();
        // With no clustered index, the key is null and uniqueness defaults to true, so no
        // uniquifier is added.
        return Build(t.Columns, ciOrder, ci?.IsUnique ?? true);
    }

    /// <summary>Compute the end offset of the fixed region (at least 4).
    /// The variable region starts here.</summary>
    public static int FixedEnd(IEnumerable<PhysicalColumn> layout)
    {
        int offset = 4;
        foreach (var pc in layout.Where(pc => !pc.IsVariable))
            offset = Math.Max(offset, pc.LeafOffset + Math.Max(1, ValueDecoder.FixedSize(pc.TypeId, pc.MaxLength, pc.Precision, pc.Scale)));
        return offset;
    }
}
