using LorreVex.Engine.Pages;
using LorreVex.Storage;

namespace LorreVex.Engine.Pages;

/// <summary>
/// Page Free Space pages: page 1, then every <see cref="Interval"/> pages, each with one status
/// byte per page it covers (page 1 covers from page 0).
/// </summary>
public static class Pfs
{
    public const int Interval = 8088;
    public const int Pages = 8088;

    /// <summary>Where the page address starts in the header: the page number, then at +4 the file id.</summary>
    public const int HeaderBytes = 32;

    /// <summary>The status byte's bit for an allocated page.</summary>
    public const byte AllocatedMask = 0x40;

    /// <summary>Offset of the first status byte.</summary>
    private const int BodyOffset = 100;

    /// <summary>
    /// Reads the status bytes of the PFS page <paramref name="pfsPage"/> into <paramref name="destination"/>.
    /// A page that cannot be read, or is not a PFS page when <paramref name="requirePfs"/> is set, leaves it zeroed.
    /// </summary>
    public static bool ParseInto(IPageSource source, long pfsPage, bool requirePfs, byte[] destination)
    {
        Array.Clear(destination);
        byte[] page = new byte[Page.Size];
        if (!source.TryReadPage(pfsPage, page) || requirePfs && page[Page.TypeOffset] != (byte)PageType.Pfs)
            return false;
        page.AsSpan(BodyOffset, Math.Min(Pages, destination.Length)).CopyTo(destination);
        return true;
    }
}

/// <summary>The allocation facts of one page, as the scan reads them.</summary>
public readonly struct PageAllocation
{
    /// <summary>
    /// The state of a page from its own bytes: empty, damaged (or encrypted-looking when its bytes
    /// are near random), a checksum error, a bad slot array, or valid.
    /// </summary>
    public static PageState StateOf(ReadOnlySpan<byte> page)
    {
        if (page.Length < Page.Size) return PageState.Unreadable;
        PageVerdict v = PageInspector.Inspect(page, PageHeader.Parse(page).PageNumber, 0);
        return v.State == PageState.Damaged && v.Entropy >= 7.2 ? PageState.EncryptedLooking : v.State;
    }

    /// <summary>The allocation unit a page belongs to, as its own header names it.</summary>
    public static long AllocationId(ReadOnlySpan<byte> page) => PageHeader.Parse(page).AllocationUnitId;
}
