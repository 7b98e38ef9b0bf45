using System;
using System.Linq;

namespace LorreVex.Storage;

/// <summary>
/// Page registry with fixed two-level layout.
///
/// Storage structure:
/// - Two-level array structure: _level1 contains 65536 slots, each slot points to a Level2 array of 65536 entries (allocated on-demand)
/// - Level1 index is the high 16 bits of the page id, Level2 index is the low 16 bits
/// - Each Level2 entry (ulong) packs: [Version(2 bits) | Mask(46 bits) | Length(16 bits)]
///   - Bits 0-15: Length
///   - Bits 16-61: Mask
///   - Bits 62-63: Version - used for conflict resolution together with the file id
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
    /// File ids of the registered entries, same layout as _level1
    /// Only needed while adding; released by Finish
    /// </summary>
    private ulong[][] _fileIds = new ulong[SIZE][];

    /// <summary>
    /// Segment locks for parallel writes from multiple threads
    /// Fixed array of 64 locks divides the 65536 segments (1024 segments per lock)
    /// Uses segmentId & 63 for fast lock selection
    /// </summary>
    private readonly object[] _segmentLocks = [.. Enumerable.Range(0, 64).Select((_) => new object())];

    /// <summary>
    /// Register a page with (Version, Length, FileId, Mask).
    /// Packs the values into a single ulong as [Version(2 bits) | Mask(46 bits) | Length(16 bits)].
    /// Thread-safe: concurrent writes are safe across different segments.
    /// </summary>
    public void Add(uint pageId, long mask, int length, ulong fileId, int version)
    {
        // Convert pageId to level indices
        var segmentId = (int)pageId >>> SHIFT;      // High 16 bits (0-65535): L1 index
        // Casting to int before the unsigned shift keeps a page id above int.MaxValue
        // non-negative; for example page 0x00030005 gives segment 3 and index 5.
        var maskId = (int)pageId & (SIZE - 1);      // Low 16 bits (0-65535): L2 index

        // Pack (Version, Mask, Length) into a single ulong
        // Bits 0-15: Length (0-65535)
        // Bits 16-61: Mask
        // Bits 62-63: Version (2 bits, 0-3)
        var packed = ((ulong)version << 62) | ((ulong)mask << SHIFT) | (uint)length;

        // Lock selection: low 6 bits of segmentId (64 locks total)
        lock (_segmentLocks[segmentId & 63])
        {
            // Get or allocate Level2 arrays for this segment
            var level2Array = _level1[segmentId] ??= new ulong[SIZE];
            // File ids live in a parallel array with the same indices, so a write must update both
            // under the same lock.
            var fileVersions = _fileIds[segmentId] ??= new ulong[SIZE];

            // Keep the existing entry if its version is higher,
            // or if the version is the same and its file id is not lower
            var currentValue = level2Array[maskId];
            // A zero slot means "empty", so an entry whose version, mask and length are all zero
            // can never be told apart from no entry and is always overwritten.
            if (currentValue != 0)
            {
                var currentVersion = (int)(currentValue >> 62);
                // Precedence is version first, then file id: a later write wins only with a higher
                // version, or with the same version and a strictly higher file id, so repeating an
                // identical Add changes nothing.
                if (version < currentVersion || version == currentVersion && fileId <= fileVersions[maskId])
                {
                    // Existing page is newer or same version, ignore this write
                    return;
                }
            }
            // Store the packed value
            level2Array[maskId] = packed;
            // Written after the packed value but inside the lock, so readers under the same lock
            // never see the pair half updated.
            fileVersions[maskId] = fileId;
        }
    }

    /// <summary>
    /// Finishes adding entries and drops outlying pages.
    /// Returns a tuple of (Pages, MaxMask).
    /// 
    /// Space management:
    /// - Counts total non-zero entries
    /// - Finds the page id of the entry at about 99.9% of the count
    /// - Removes entries whose page id exceeds four times that id plus 65536
    /// 
    /// Returns:
    /// - Pages: Count of pages retained
    /// - MaxMask: Highest retained page id plus one
    /// </summary>
    public (long Pages, long MaxMask) Finish()
    {
        // File ids are only needed while adding
        _fileIds = null!;

        // Count total non-zero entries across all Level2 arrays
        long totalCount = 0;
        // Must run after all Add calls have finished; Finish takes no locks and the file-id array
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
            // With nothing registered, MaxMask is 0, not 1.
            return (0, 0);
        }

        // Determine pruning strategy
        var moreThan = (long)((totalCount - 1) * 0.999d); // Maximum 0.1% pages to prune

        // Find the page id of the entry with index moreThan
        // Entries are counted in ascending page id order
        long count = 0;
        // Stays 0 if the loop never reaches index moreThan, which happens only for an empty
        // registry, handled above.
        long observedMask = 0;

        // Entries are visited in ascending page id order, so the entry at index moreThan is the
        // 99.9th percentile page id; both loops stop right after reaching it.
        for (var level1 = 0; level1 < _level1.Length && count <= moreThan; level1++)
        {
            var level2 = _level1[level1];
            if (level2 == null)
                continue;

            for (var level2Index = 0; level2Index < SIZE && count <= moreThan; level2Index++)
            {
                if (level2[level2Index] != 0)
                {
                    // Example: with 10001 entries, moreThan is 9990, so this records the page id
                    // of the 9991st entry in ascending order.
                    if (count++ == moreThan)
                    {
                        observedMask = ((long)level1 << SHIFT) + level2Index;
                    }
                }
            }
        }

        // Remove pages beyond the cutoff
        var cutoff = observedMask * 4 + (1L << SHIFT); // The cutoff page id
        // The cutoff is four times the percentile page id plus one segment; for a percentile id of
        // 1000 the cutoff is 69536, and any entry above it is cleared.
        observedMask = 0; // Reset to track the actual maximum page id remaining

        for (var i = 0; i < _level1.Length; i++)
        {
            var level2 = _level1[i];
            if (level2 == null)
                continue;

            // Page id of index 0 in this segment; adding the Level2 index gives the full page id.
            var baseMask = (long)i << SHIFT; // Base page id for this Level1 segment

            // Check each Level2 entry for pages above cutoff
            for (var level2Index = 0; level2Index < SIZE; level2Index++)
            {
                if (level2[level2Index] != 0)
                {
                    // If this page is beyond cutoff, remove it
                    if (baseMask + level2Index > cutoff)
                    {
                        level2[level2Index] = 0;
                        // totalCount is reduced in step with the clearing, so the returned page
                        // count matches the entries kept.
                        totalCount--;
                    }
                    else
                    {
                        // This page is within cutoff range, track the maximum page id
                        observedMask = baseMask + level2Index;
                    }
                }
            }

            // If entire segment is above cutoff, deallocate it to save memory
            if (baseMask > cutoff)
            {
                // Only segments that start above the cutoff are released; they have no entries
                // left, because each entry in them lies above the cutoff too.
                _level1[i] = null!;
            }
        }

        // Return (Pages count, highest page id + 1)
        return (totalCount, observedMask + 1);
    }

    /// <summary>
    /// Look up registration for a single page ID.
    /// Returns true if the page is registered, with:
    /// - Mask: the stored Mask value
    /// - Length: the stored Length value
    /// </summary>
    public bool Lookup(long pageId, out long mask, out int length)
    {
        // Outputs are zeroed first, so a miss always reports mask 0 and length 0.
        mask = 0;
        length = 0;

        // Navigate Level1/Level2 structure
        var segmentId = pageId >> SHIFT; // High bits: L1 index
        // pageId must lie in 0..2^32-1; a negative or larger id gives a segment index outside
        // _level1 and throws.
        var maskId = pageId & (SIZE - 1); // Low 16 bits: L2 index

        // Check if Level1 segment exists
        var level2 = _level1[segmentId];
        if (level2 == null)
        {
            return false; // Segment not allocated, page not registered
        }

        // Get packed value from this position in Level2 array
        var packedValue = level2[maskId];
        if (packedValue == 0)
        {
            return false; // No page registered at this position
        }

        // Unpack the (Version, Mask, Length) value
        // Bits 0-15: Length
        // Bits 16-61: Mask
        // Bits 62-63: Version
        mask = (long)((packedValue << 2) >>> 18);          // Remove Version bits, shift to get Mask
        // Shifting left by 2 then right by 18 drops the two version bits and the 16 length bits,
        // leaving the 46-bit mask.
        length = (int)(packedValue & 0xFFFF);         // Lower 16 bits = Length
        return true;
    }
}
