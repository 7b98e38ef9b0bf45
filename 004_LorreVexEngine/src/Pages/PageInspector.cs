using System;
using System.Buffers.Binary;

namespace LorreVex.Engine.Pages;

/// <summary>
/// Verdict engine for one page/block.
/// </summary>
public static class PageInspector
{
    public const int PageSize = 8192;

    /// <summary>Checksum over bytes [0..8192): each 512-byte lane is XOR-folded as
    /// little-endian uint32 words, rotated left by 15 − lane, and the lanes are XORed
    /// together. Bytes [60..64), where the checksum is stored, count as zero.</summary>
    public static uint ComputeChecksum(ReadOnlySpan<byte> page)
    {
        // The result depends on the whole page, so the page passed in must be at least 8192 bytes
        // or Slice throws.
        uint xor = 0;
        for (int lane = 0; lane < 16; lane++)
        {
            var laneSpan = page.Slice(lane * 512, 512);
            uint acc = 0;
            for (int step = 0; step < 512; step += 4)
                acc ^= BinaryPrimitives.ReadUInt32LittleEndian(laneSpan[step..]);
            // XORing a word twice cancels it, so the stored checksum adds nothing to lane 0's
            // fold.
            if (lane == 0)
                // Cancel the stored checksum word so it counts as zero.
                acc ^= BinaryPrimitives.ReadUInt32LittleEndian(page[60..]);
            // Lane 0 rotates by 15 and lane 15 by 0; the zero case is split out because acc >> 32
            // on uint shifts by 0, not 32.
            int rot = 15 - lane;
            xor ^= rot == 0 ? acc : (acc << rot) | (acc >> (32 - rot));
        }
        return xor;
    }

    public static bool ChecksumMatches(ReadOnlySpan<byte> page) =>
        ComputeChecksum(page) == BinaryPrimitives.ReadUInt32LittleEndian(page[60..]);

    /// <summary>Shannon entropy in bits/byte.</summary>
    public static double Entropy(ReadOnlySpan<byte> data)
    {
        Span<int> counts = stackalloc int[256];
        foreach (byte b in data) counts[b]++;
        // Empty input makes n zero, but no count is then nonzero, so the result is 0 rather than
        // NaN.
        double h = 0, n = data.Length;
        foreach (int c in counts)
            if (c != 0)
            {
                double p = c / n;
                h -= p * Math.Log2(p);
            }
        return h;
    }

    public static PageVerdict Inspect(ReadOnlySpan<byte> page, long expectedPage, int expectedFileId)
    {
        if (page.Length < PageSize)
            return new PageVerdict(PageState.Truncated, default, 0, "too few bytes for a page");
        // An all-zero page is reported as unused before any header check, so it never counts as
        // damaged.
        if (page.IndexOfAnyExcept((byte)0) < 0)
            return new PageVerdict(PageState.Unused, default, 0);

        var h = PageHeader.Parse(page);
        // These bounds reject random bytes cheaply before the checksum or slot checks read
        // anything that depends on the header.
        bool looksValid = h.HeaderVersion == 1
            && PageHeader.IsKnownType(h.Type)
            && h.FileId is > 0 and < 32768
            && h.SlotCount <= 4096
            && h.FreeData <= PageSize;
        if (!looksValid)
        {
            double nonzeroEntropy = Entropy(page);
            // At 7.2 bits/byte or more, the page is closer to random data than to a page with a
            // readable layout.
            return nonzeroEntropy >= 7.2
                ? new PageVerdict(PageState.Damaged, h, nonzeroEntropy,
                    $"entropy {nonzeroEntropy:F2} bits/byte — no structure to read")
                : new PageVerdict(PageState.Damaged, h, nonzeroEntropy,
                    "bad version/type/length in a low-entropy page");
        }

        // A page that claims a checksum but fails it is reported with the entropy of its body.
        if (h.HasChecksum && !ChecksumMatches(page))
        {
            // This skips the 96-byte header, so the score reflects the body alone.
            double entropy = Entropy(page[PageHeader.Size..]);
            return new PageVerdict(PageState.ChecksumMismatch, h, entropy,
                $"checksum mismatch: header-claimed 0x{h.TornBits:X8}, computed 0x{ComputeChecksum(page):X8}");
        }

        // Cross-check the header against where it sits.
        if (h.PageNumber != expectedPage
            || expectedFileId != 0 && h.FileId != expectedFileId)
        {
            return new PageVerdict(PageState.Misplaced, h, 0,
                $"is {h.Id} but sits at [file {(expectedFileId == 0 ? "any" : expectedFileId)}, page {expectedPage}]");
        }

        string? structure = CheckSlots(page, h);
        if (structure != null) return new PageVerdict(PageState.StructureError, h, 0, structure);

        return new PageVerdict(PageState.Valid, h, 0);
    }

    // Structural invariant check on the slot array.
    // Returns null when the page passes, or a human-readable failure description.
    //
    // FreeData is bounded by the data-area size (PageSize - 2*SlotCount).
    public static string? CheckSlots(ReadOnlySpan<byte> page, in PageHeader h)
    {
        if (h.Type is not (PageType.Data or PageType.Index or PageType.TextMix
            or PageType.TextTree or PageType.Gam or PageType.Sgam or PageType.Iam
            or PageType.Pfs or PageType.Boot or PageType.FileHeader))
            return null;

        // With SlotCount 10, the slot array takes the last 20 bytes, so FreeData may be at most
        // 8172.
        int dataAreaLimit = PageSize - 2 * h.SlotCount;
        if (h.FreeData < PageHeader.Size || h.FreeData > dataAreaLimit)
            return $"FreeData {h.FreeData} outside data area [96, {dataAreaLimit}]";
        for (int i = 0; i < h.SlotCount; i++)
        {
            int off = SlotArray.Offset(page, i);
            // An offset of zero is skipped rather than checked against the data area.
            if (off == 0) continue;
            // Every nonzero offset has to fall between the end of the header and FreeData.
            if (off < PageHeader.Size || off >= h.FreeData)
                return $"slot {i} offset {off} outside data area [96, {h.FreeData}";
        }
        return null;
    }
}
