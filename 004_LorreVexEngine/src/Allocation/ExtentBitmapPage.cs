using LorreVex.Engine.Pages;

namespace LorreVex.Engine.Allocation;

/// <summary>
/// A GAM, SGAM, differential or minimally-logged map page: one bit per extent across a fixed 4 GB (511,232-page) interval.
/// GAM bit set = extent is FREE. SGAM bit set = extent is MIXED_EXTENT with free pages.
/// </summary>
public sealed record ExtentBitmapPage(PageType Type, long PageNumber, long IntervalStart, byte[] Bitmap)
{
    /// <summary>Parses an extent bitmap page. Returns null if the page is not one of those types.</summary>
    public static ExtentBitmapPage? Parse(ReadOnlySpan<byte> page, long pageNumber)
    {
        var h = PageHeader.Parse(page);
        if (h.Type is not (PageType.Gam or PageType.Sgam or PageType.DiffMap or PageType.MlMap)) return null;
        // Only the bitmap slot at offset 190 is accepted, the same layout IamPage requires.
        if (h.SlotCount < 2 || SlotArray.Offset(page, 1) != 190)
            return null;

        // Rounds down to the interval start; page 600,000 gives 511,232.
        long intervalStart = pageNumber / 511232L * 511232L;
        return new ExtentBitmapPage(h.Type, pageNumber, intervalStart, page.Slice(194, 7988).ToArray());
    }

    /// <summary>
    /// Whether the bit covering <paramref name="page"/> is set in this bitmap
    /// (i.e., free for a GAM page; "mixed" for an SGAM page). Returns false
    /// for pages outside this interval or beyond the bitmap.
    /// </summary>
    public bool Bit(long page)
    {
        long bit = (page - IntervalStart) / PageConstants.PagesPerExtent;
        // A page before the interval gives a negative bit and a page past the bitmap gives a bit
        // too large; both return false.
        if (bit < 0 || bit >= Bitmap.Length * 8L) return false;
        return (Bitmap[bit / 8] & (1 << (int)(bit % 8))) != 0;
    }

    /// <summary>GAM semantics: the extent is allocated unless its bit is set. Alias for !Bit.</summary>
    public bool GamAllocated(long page) => !Bit(page);
}
