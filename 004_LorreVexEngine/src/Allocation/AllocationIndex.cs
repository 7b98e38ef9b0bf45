using System.Collections.Concurrent;
using LorreVex.Engine.Pages;

namespace LorreVex.Engine.Allocation;

/// <summary>What the PFS pages of a database say about each page, read on demand and cached.</summary>
public sealed class AllocationIndex
{
    private readonly SqlDatabase db;
    private readonly ConcurrentDictionary<(int FileId, long PfsPage), PfsPage?> pages = new();

    public AllocationIndex(SqlDatabase db) => this.db = db;

    /// <summary>The PFS status of a page; null when its PFS page is missing or unreadable.</summary>
    public PfsEntry? Pfs(PageId id)
    {
        if (id.Page < 0) return null;
        long pfsPage = id.Page < Pages.Pfs.Interval ? 1 : id.Page / Pages.Pfs.Interval * Pages.Pfs.Interval;
        PfsPage? pfs = pages.GetOrAdd((id.FileId, pfsPage), key =>
        {
            byte[] buf = new byte[Page.Size];
            return db.TryReadPage(new PageId(key.FileId, key.PfsPage), buf) ? PfsPage.Parse(buf, key.PfsPage) : null;
        });
        return pfs?.For(id.Page);
    }

    /// <summary>Whether the PFS marks the page allocated; null when that is unknown.</summary>
    public bool? IsAllocated(PageId id) => Pfs(id)?.Allocated;
}
