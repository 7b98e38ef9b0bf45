using LorreVex.Engine.Pages;

namespace LorreVex.Engine.Allocation;

/// <summary>
/// One Index Allocation Map page: describes which extents in the 4 GB interval
/// belong to the owning allocation unit, the first address this IAM
/// manages, 8 inline single-page slots, and a continuation
/// link to the next IAM in this allocation unit's chain.
/// </summary>
public sealed record IamPage
{
    /// <summary>
    /// Page number this IAM was read from, passed in by the caller and not taken from the header.
    /// </summary>
    public long PageNumber { get; init; }

    /// <summary>Allocation unit this IAM belongs to.</summary>
    public long AllocationUnitId { get; init; }

    /// <summary>First page this IAM's coverage interval starts at.</summary>
    public PageId StartPage { get; init; }

    /// <summary>Up to 8 inline single-page (mixed-extent) slots for this allocation unit.</summary>
    public PageId[] SinglePages { get; init; } = Array.Empty<PageId>();

    /// <summary>
    /// Extent bitmap: one bit per extent starting at <see cref="StartPage"/>.
    /// A set bit means the extent is allocated to this allocation unit.
    /// </summary>
    public byte[] Bitmap { get; init; } = Array.Empty<byte>();

    /// <summary>Next IAM in this allocation unit's chain, or <see cref="PageId.Null"/>.</summary>
    public PageId NextIam { get; init; }

    /// <summary>Parses an IAM page from raw page bytes. Returns null if the page is not an IAM page.</summary>
    public static IamPage? Parse(ReadOnlySpan<byte> page, long pageNumber)
    {
        var h = PageHeader.Parse(page);
        // Both standard slots must exist before their offsets are read.
        if (h.Type != PageType.Iam || h.SlotCount < 2) return null;

        // Two standard slots: the IAM header with its 8 single-page addresses (0) and the extent bitmap (1).
        var hdrOff = SlotArray.Offset(page, 0);
        var bitmapOff = SlotArray.Offset(page, 1);
        // Offsets must match exactly; any other layout returns null so no field is read from the
        // wrong place.
        if (hdrOff != PageHeader.Size || bitmapOff != 190)
        {
            // Not the expected slot layout; skip rather than misinterpret.
            return null;
        }

        var singleList = new List<PageId>();
        for (int i = 0; i < 8; i++)
        {
            // Single-page slots start 46 bytes into the header slot and are 6 bytes apart; null
            // slots are skipped, so SinglePages can hold fewer than 8.
            var p = PageId.Read(page, hdrOff + 46 + 6 * i);
            if (!p.IsNull) singleList.Add(p);
        }

        return new IamPage
        {
            PageNumber = pageNumber,
            AllocationUnitId = h.AllocationUnitId,
            StartPage = PageId.Read(page, hdrOff + 40),
            SinglePages = singleList.ToArray(),
            Bitmap = page.Slice(194, 7988).ToArray(),
            NextIam = h.NextPage,
        };
    }

    /// <summary>
    /// Enumerates every data page in the allocation unit: each inline single page
    /// first, then every extent whose bit is set in <see cref="Bitmap"/>.
    /// </summary>
    public IEnumerable<PageId> Pages()
    {
        // Single pages come first, so a page can appear twice if it is also inside a set extent.
        foreach (var p in SinglePages) yield return p;
        for (int byteIdx = 0; byteIdx < Bitmap.Length; byteIdx++)
        {
            var b = Bitmap[byteIdx];
            // An empty byte covers eight unallocated extents and is skipped whole.
            if (b == 0) continue;
            for (int bit = 0; bit < 8; bit++)
            {
                if ((b & (1 << bit)) == 0) continue;
                // Extent index is byteIdx * 8 + bit, counted from StartPage; with 8 pages per
                // extent, byte 2 bit 3 gives StartPage.Page + 19 * 8 = StartPage.Page + 152.
                long extentStart = StartPage.Page + ((long)byteIdx * 8 + bit) * PageConstants.PagesPerExtent;
                for (int i = 0; i < PageConstants.PagesPerExtent; i++)
                    yield return new PageId(StartPage.FileId, extentStart + i);
            }
        }
    }
}
