using System;
using System.Linq;

namespace LorreVex.Storage;

/// <summary>
/// Page registry with fixed two-level layout.
///
/// Storage structure:
/// - Two-level array structure: _level1 contains 65536 slots, each slot points to a Level2 array of 65536 entries (allocated on-demand)
/// - Level1 index is the high 16 bits of the page id, Level2 index is the low 16 bits
/// - Each Level2 entry (ulong) packs: [Check(2 bits) | Offset(46 bits) | Index(16 bits)]
///   - Bits 0-15: Index - where the page starts in the decoded chunk
///   - Bits 16-61: Offset - the file offset of the chunk
///   - Bits 62-63: Check - used for conflict resolution together with the LSN
///
/// Space management:
/// - Finish finds the page id below which about 99.9% of the entries lie
///   and drops the outlying entries far beyond it
///
/// Thread safety:
/// - Safe for parallel Add calls through per-segment locking
/// - lock(_segmentLocks[segmentId & 63]) handles concurrent updates
/// </summary>
internal sealed class PageMap
{
    /// <summary>
    /// Entries are split on 16 bits of the page id, so one Level2 array covers 65536 consecutive
    /// pages (512 MB of 8 KB pages).
    /// </summary>
    private const int SHIFT = 16;
    private const int SIZE = 1 << SHIFT;

    /// <summary>
    /// Level 1 index: 65536 entries, each pointing to a Level2 array
    /// Allocated on-demand to save memory
    /// </summary>
    private readonly ulong[][] _level1 = new ulong[SIZE][];

    /// <summary>
    /// LSNs of the registered entries, same layout as _level1
    /// Only needed while adding; released by Finish
    /// </summary>
    private ulong[][] _lsns = new ulong[SIZE][];

    /// <summary>
    /// Segment locks for parallel writes from multiple threads
    /// Fixed array of 64 locks divides the 65536 segments (1024 segments per lock)
    /// Uses segmentId & 63 for fast lock selection
    /// </summary>
    private readonly object[] _segmentLocks = [.. Enumerable.Range(0, 64).Select((_) => new object())];

    /// <summary>
    /// Register a page with (Check, Index, Lsn, Offset).
    /// Packs the values into a single ulong as [Check(2 bits) | Offset(46 bits) | Index(16 bits)].
    /// Thread-safe: concurrent writes are safe across different segments.
    /// </summary>
    public void Add(uint pageId, long offset, int index, ulong lsn, int check)
    {
        // Convert pageId to level indices
        var segmentId = (int)pageId >>> SHIFT;      // High 16 bits (0-65535): L1 index
        // Casting to int before the unsigned shift keeps a page id above int.MaxValue
        // non-negative; for example page 0x00030005 gives segment 3 and index 5.
        var entryIndex = (int)pageId & (SIZE - 1);      // Low 16 bits (0-65535): L2 index

        // Pack (Check, Offset, Index) into a single ulong
        // Bits 0-15: Index (0-65535)
        // Bits 16-61: Offset
        // Bits 62-63: Check (2 bits, 0-3)
        var packed = ((ulong)check << 62) | ((ulong)offset << SHIFT) | (uint)index;

        // Lock selection: low 6 bits of segmentId (64 locks total)
        lock (_segmentLocks[segmentId & 63])
        {
            // Get or allocate Level2 arrays for this segment
            var level2Array = _level1[segmentId] ??= new ulong[SIZE];
            // LSNs live in a parallel array with the same indices, so a write must update both
            // under the same lock.
            var lsns = _lsns[segmentId] ??= new ulong[SIZE];

            // Keep the existing entry if its check is higher,
            // or if the check is the same and its LSN is not lower
            var currentValue = level2Array[entryIndex];
            // A zero slot means "empty", so an entry whose check, offset and index are all zero
            // can never be told apart from no entry and is always overwritten.
            if (currentValue != 0)
            {
                var currentCheck = (int)(currentValue >> 62);
                // Precedence is check first, then LSN: a later write wins only with a higher
                // check, or with the same check and a strictly higher LSN, so repeating an
                // identical Add changes nothing.
                if (check < currentCheck || check == currentCheck && lsn <= lsns[entryIndex])
                {
                    // Existing page is newer or same check, ignore this write
                    return;
                }
            }
            // Store the packed value
            level2Array[entryIndex] = packed;
            // Written after the packed value but inside the lock, so readers under the same lock
            // never see the pair half updated.
            lsns[entryIndex] = lsn;
        }
    }

    /// <summary>
    /// Finishes adding entries and drops outlying pages.
    /// Returns a tuple of (Pages, PageCount).
    /// 
    /// Space management:
    /// - Counts total non-zero entries
    /// - Finds the page id of the entry at about 99.9% of the count
    /// - Removes entries whose page id exceeds four times that id plus 65536
    /// 
    /// Returns:
    /// - Pages: Count of pages retained
    /// - PageCount: Highest retained page id plus one
    /// </summary>
    public (long Pages, long PageCount) Finish()
    {
        // LSNs are only needed while adding
        _lsns = null!;

        // Count total non-zero entries across all Level2 arrays
        long totalCount = 0;
        // Must run after all Add calls have finished; Finish takes no locks and the LSN array
        // is already gone, so any later Add would throw.
        foreach (var level2 in _level1) // iterate over Level1 array
        {
            // Skip unallocated Level2 arrays (empty segments)
            if (level2 == null)
            {
                continue;
            }

            // Count non-zero entries in this Level2 array
            foreach (var entry in level2) // iterate over Level2 array
            {
                if (entry != 0) // non-zero entry = registered page
                {
                    totalCount++;
                }
            }
        }

        // No pages registered, return empty result
        if (totalCount == 0)
        {
            // With nothing registered, PageCount is 0, not 1.
            return (0, 0);
        }

        // Determine pruning strategy
        var percentileIndex = (long)((totalCount - 1) * 0.999d); // Maximum 0.1% pages to prune

        // Find the page id of the entry with index percentileIndex
        // Entries are counted in ascending page id order
        long count = 0;
        // Stays 0 if the loop never reaches index percentileIndex, which happens only for an empty
        // registry, handled above.
        long observedPageId = 0;

        // Entries are visited in ascending page id order, so the entry at index percentileIndex is the
        // 99.9th percentile page id; both loops stop right after reaching it.
        for (var level1 = 0; level1 < _level1.Length && count <= percentileIndex; level1++)
        {
            var level2 = _level1[level1];
            if (level2 == null)
                continue;

            for (var level2Index = 0; level2Index < SIZE && count <= percentileIndex; level2Index++)
            {
                if (level2[level2Index] != 0)
                {
                    // Example: with 10001 entries, percentileIndex is 9990, so this records the page id
                    // of the 9991st entry in ascending order.
                    if (count++ == percentileIndex)
                    {
                        observedPageId = ((long)level1 << SHIFT) + level2Index;
                    }
                }
            }
        }

        // Remove pages beyond the cutoff
        var cutoff = observedPageId * 4 + (1L << SHIFT); // The cutoff page id
        // The cutoff is four times the percentile page id plus one segment; for a percentile id of
        // 1000 the cutoff is 69536, and any entry above it is cleared.
        observedPageId = 0; // Reset to track the actual maximum page id remaining

        for (var i = 0; i < _level1.Length; i++)
        {
            var level2 = _level1[i];
            if (level2 == null)
                continue;

            // Page id of index 0 in this segment; adding the Level2 index gives the full page id.
            var basePageId = (long)i << SHIFT; // Base page id for this Level1 segment

            // Check each Level2 entry for pages above cutoff
            for (var level2Index = 0; level2Index < SIZE; level2Index++)
            {
                if (level2[level2Index] != 0)
                {
                    // If this page is beyond cutoff, remove it
                    if (basePageId + level2Index > cutoff)
                    {
                        level2[level2Index] = 0;
                        // totalCount is reduced in step with the clearing, so the returned page
                        // count matches the entries kept.
                        totalCount--;
                    }
                    else
                    {
                        // This page is within cutoff range, track the maximum page id
                        observedPageId = basePageId + level2Index;
                    }
                }
            }

            // If entire segment is above cutoff, deallocate it to save memory
            if (basePageId > cutoff)
            {
                // Only segments that start above the cutoff are released; they have no entries
                // left, because each entry in them lies above the cutoff too.
                _level1[i] = null!;
            }
        }

        // Return (Pages count, highest page id + 1)
        return (totalCount, observedPageId + 1);
    }

    /// <summary>
    /// Look up registration for a single page ID.
    /// Returns true if the page is registered, with:
    /// - Offset: the stored Offset value
    /// - Index: the stored Index value
    /// </summary>
    public bool Lookup(long pageId, out long offset, out int index)
    {
        // Outputs are zeroed first, so a miss always reports offset 0 and index 0.
        offset = 0;
        index = 0;

        // Navigate Level1/Level2 structure
        var segmentId = pageId >> SHIFT; // High bits: L1 index
        // pageId must lie in 0..2^32-1; a negative or larger id gives a segment index outside
        // _level1 and throws.
        var entryIndex = pageId & (SIZE - 1); // Low 16 bits: L2 index

        // Check if Level1 segment exists
        var level2 = _level1[segmentId];
        if (level2 == null)
        {
            return false; // Segment not allocated, page not registered
        }

        // Get packed value from this position in Level2 array
        var packedValue = level2[entryIndex];
        if (packedValue == 0)
        {
            return false; // No page registered at this position
        }

        // Unpack the (Check, Offset, Index) value
        // Bits 0-15: Index
        // Bits 16-61: Offset
        // Bits 62-63: Check
        offset = (long)((packedValue << 2) >>> 18);          // Remove Check bits, shift to get Offset
        // Shifting left by 2 then right by 18 drops the two check bits and the 16 index bits,
        // leaving the 46-bit offset.
        index = (int)(packedValue & 0xFFFF);         // Lower 16 bits = Index
        return true;
    }
}
