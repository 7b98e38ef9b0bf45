/*
 *  THE RECORD, AS STORED
 *  =====================
 *
 *  A row fragment on a data page is a record laid out stem-to-stern:
 *
 *      off  size  field
 *        0     1  Status Bits (Status A) — kind in bits 1-3
 *        1     1  Status Bits (Status B)
 *        2     2  End of Fixed-Length Data (record-relative)
 *        4        fixed-length data
 *       ...   2  Column Count            (when a null bitmap or variable columns are present)
 *       ...   ⌈n/8⌉ Null Bitmap          (1 where NULL)
 *       ...   2  Variable Column Count
 *       ...   2*v End-of-Segment Array   (high bit 0x8000 = Complex column)
 *       ...       the variable data
 *       ...       (optionally) 14 bytes of versioning info
 *
 *  A forwarded record may end its variable data with a 10-byte complex
 *  column holding the back-pointer.
 *
 *  STATUS A     bits:   0      (reserved, must be 0)
 *                       1-3    Record Kind     (0 Primary, 1 Forwarded,
 *                                               2 ForwardingStub, 3 Index,
 *                                               5 GhostData, 6 GhostIndex,
 *                                               7 GhostVersion)
 *                       4      HasNullBitmap   0x10
 *                       5      HasVariableColumns  0x20
 *                       6      HasVersioningInfo   0x40
 *                       7      (reserved, must be 0)
 *
 *  Records lie past the 96-byte page header;
 *  <see cref="RecordReader.TryParse"/> takes page-relative offsets.
 */

using System.Buffers.Binary;
using LorreVex.Engine.Pages;

namespace LorreVex.Engine.Records;

public enum RecordKind : byte
{
    Primary,
    Forwarded,
    ForwardingStub,
    Index,
    GhostData = 5,       // rows awaiting deferred delete (ghost cleanup task)
    GhostIndex = 6,      // index rows awaiting the same
    GhostVersion = 7,

    // The other names the readers use.
    Data = Primary,
    PrimaryData = Primary,
    SecondaryData = Forwarded,
    /// <summary>Kind 4: a text (LOB) fragment.</summary>
    Blob = 4,
    BlobFragment = Blob,
    VersionMain = GhostVersion,
}

/// <summary>
/// One structurally valid record, with borrowed layout: no values are
/// decoded at this stage.
/// </summary>
public sealed class ParsedRecord
{
    public int Offset { get; init; }                       // page-relative
    public byte StatusA { get; init; }
    public byte StatusB { get; init; }
    public int FixedEnd { get; init; }                     // end of fixed data, record-relative
    public int ColumnCount { get; init; }
    public int NullBitmapOffset { get; init; }
    public int VarCount { get; init; }
    public ushort[] VarEnds { get; init; } = Array.Empty<ushort>();
    public int VarDataStart { get; init; }                 // record-relative
    // RowId back-pointer carried by a forwarded record
    public RowId? BackPointer { get; init; }
    public int Length { get; init; }                       // bytes spanned, for walking slots

    /// <summary>
    /// The kind sits in bits 1-3, so 0x0A gives (0x0A&gt;&gt;1)&amp;7 = 5, GhostData; values 4 and
    /// 8-255 have no enum name but still cast.
    /// </summary>
    public RecordKind Kind => (RecordKind)((StatusA >> 1) & 0x07);
    public bool HasNullBitmap    => (StatusA & 0b0001_0000) != 0;
    public bool HasVarColumns    => (StatusA & 0b0010_0000) != 0;
    public bool HasVersioning    => (StatusA & 0b0100_0000) != 0;
    public bool IsGhost          => Kind is RecordKind.GhostData or RecordKind.GhostIndex or RecordKind.GhostVersion;

    public bool IsNull(ReadOnlySpan<byte> page, int nullBit)
    {
        // Without a bitmap, or for a column index of zero or below, every value reads as present.
        if (!HasNullBitmap || nullBit <= 0) return false;
        int k = nullBit - 1;
        // Columns added after this record was written fall past its stored count and are reported
        // as NULL.
        if (k >= ColumnCount) return true;                 // beyond bitmap range ⇒ treat as NULL
        // Bit k is bit k&7 of bitmap byte k>>3; for column 10, k=9 reads bit 1 of the second byte.
        return (page[Offset + NullBitmapOffset + (k >> 3)] & (1 << (k & 7))) != 0;
    }

    /// <summary>
    /// The 0x8000 flag marks a complex column; indexes past VarCount are never complex.
    /// </summary>
    public bool IsComplex(int varIndex) => varIndex < VarCount && (VarEnds[varIndex] & 0x8000) != 0;

    public ReadOnlySpan<byte> VarColumn(ReadOnlySpan<byte> page, int varIndex)
    {
        if (varIndex < 0 || varIndex >= VarCount) return ReadOnlySpan<byte>.Empty;
        // Each column starts where the previous one ended, with the high flag bit masked off; the
        // first starts at VarDataStart.
        int start = varIndex == 0 ? VarDataStart : (VarEnds[varIndex - 1] & 0x7FFF);
        int end = VarEnds[varIndex] & 0x7FFF;
        // A shrinking offset gives an empty span instead of a negative slice length.
        if (end < start) return ReadOnlySpan<byte>.Empty;
        return page.Slice(Offset + start, end - start);
    }

    public ReadOnlySpan<byte> Fixed(ReadOnlySpan<byte> page, int offset, int length)
    {
        // Reads that would run past the end of the fixed data return empty, not bytes from the
        // bitmap or variable area.
        if (offset + length > FixedEnd) return ReadOnlySpan<byte>.Empty;
        return page.Slice(Offset + offset, length);
    }
}

public static class RecordReader
{
    /// <summary>
    /// Parse a record at <paramref name="offset"/> (page-relative), bounded
    /// by <paramref name="limit"/>. Returns null when the bytes there are
    /// not a record at all — which is itself a diagnostic state, not an
    /// error we throw.
    /// </summary>
    public static ParsedRecord? TryParse(ReadOnlySpan<byte> page, int offset, int limit = -1)
    {
        if (limit < 0) limit = page.Length;
        // Anything inside the 96-byte page header, or with no room for the 4-byte prefix, cannot
        // be a record.
        if (offset < PageHeader.Size || offset + 4 > limit) return null;
        byte statusA = page[offset], statusB = page[offset + 1];
        var kind = (RecordKind)((statusA >> 1) & 0x07);
        if ((statusA & 0b1000_0001) != 0) return null;    // reserved bits set ⇒ not a record
        if (kind == RecordKind.ForwardingStub)
        {
            // A forwarding stub is a fixed 9 bytes with none of the fixed/bitmap/variable layout,
            // so it returns before fsize is read.
            if (offset + 9 > limit) return null;
            return new ParsedRecord { Offset = offset, StatusA = statusA, StatusB = statusB, Length = 9, FixedEnd = 9 };
        }
        int fsize = BinaryPrimitives.ReadUInt16LittleEndian(page[(offset + 2)..]);
        // fsize covers the 4-byte prefix, so values below 4 cannot be valid.
        if (fsize < 4 || offset + fsize > limit) return null;
        bool hasBitmap = (statusA & 0b0001_0000) != 0;
        bool hasVar    = (statusA & 0b0010_0000) != 0;
        int cursor = fsize;
        int cols = 0, nullBitmapOff = 0;
        if (hasBitmap || hasVar)
        {
            if (offset + cursor + 2 > limit) return null;
            cols = BinaryPrimitives.ReadUInt16LittleEndian(page[(offset + cursor)..]);
            // A zero count or one above 4096 is taken as stray bytes, not a record.
            if (cols == 0 || cols > 4096) return null;
            cursor += 2;
            nullBitmapOff = cursor;
            // The bitmap takes one bit per column, rounded up: 9 columns need 2 bytes.
            if (hasBitmap) cursor += (cols + 7) / 8;
        }
        int varCount = 0;
        var ends = Array.Empty<ushort>();
        int varDataStart = cursor;
        if (hasVar)
        {
            if (offset + cursor + 2 > limit) return null;
            varCount = BinaryPrimitives.ReadUInt16LittleEndian(page[(offset + cursor)..]);
            // There cannot be more variable columns than columns in all.
            if (varCount > cols && cols > 0) return null;
            cursor += 2;
            // The whole end-of-segment array, 2 bytes per entry, must fit before it is read.
            if (offset + cursor + 2 * varCount > limit) return null;
            ends = new ushort[varCount];
            for (int i = 0; i < varCount; i++)
                ends[i] = BinaryPrimitives.ReadUInt16LittleEndian(page[(offset + cursor + 2 * i)..]);
            cursor += 2 * varCount;
            varDataStart = cursor;
            // end-of-segment offsets must be non-decreasing and in bounds;
            // records that fail will be discarded rather than misparsed
            int prev = varDataStart;
            foreach (ushort raw in ends)
            {
                int e = raw & 0x7FFF;
                if (e < prev || offset + e > limit) return null;
                prev = e;
            }
            // The record ends where the last variable column ends.
            cursor = prev;
        }
        RowId? backPointer = null;
        // Only a forwarded record whose last variable column is flagged complex is checked for a
        // back-pointer.
        if (kind == RecordKind.Forwarded && varCount > 0 && (ends[varCount - 1] & 0x8000) != 0)
        {
            // back-pointer is a trailing 10-byte complex column on forwarded records
            int segStart = varCount == 1 ? varDataStart : (ends[varCount - 2] & 0x7FFF);
            int segEnd = ends[varCount - 1] & 0x7FFF;
            // The back-pointer segment is exactly 10 bytes: two marker bytes 0 and 4, then the
            // 8-byte RowId.
            if (segEnd - segStart == 10 && page[offset + segStart] == 0 && page[offset + segStart + 1] == 4)
            {
                backPointer = RowId.Read(page, offset + segStart + 2);
                // The back-pointer column is hidden from callers, so VarCount only counts data
                // columns.
                varCount--;
            }
        }
        // Versioning info adds 14 bytes after the variable data.
        int length = cursor + (((statusA & 0b0100_0000) != 0) ? 14 : 0);
        if (offset + length > limit) return null;
        return new ParsedRecord
        {
            Offset = offset, StatusA = statusA, StatusB = statusB, FixedEnd = fsize,
            ColumnCount = cols, NullBitmapOffset = nullBitmapOff,
            VarCount = varCount, VarEnds = ends, VarDataStart = varDataStart,
            Length = Math.Max(length, 9), BackPointer = backPointer,
        };
    }
}
