using System.Buffers.Binary;
using LorreVex.Engine.Pages;

namespace LorreVex.Storage;

public sealed partial class BackupPageSource
{
    /// <summary>The slot count of a page whose header and slot array are plausible, 0 otherwise:
    /// the count (UInt16 at 22) must be non-zero and leave room for the header, the free-data
    /// offset (UInt16 at 30) must lie between 96 and the slot array, and every non-empty slot
    /// must point between 96 and the free-data offset.</summary>
    static int CountSlots(ReadOnlySpan<byte> page)
    {
        int slots = BinaryPrimitives.ReadUInt16LittleEndian(page[22..]);
        if (slots == 0 || slots > (PageSize - PageHeader.Size) / 2)
            return 0;

        int freeData = BinaryPrimitives.ReadUInt16LittleEndian(page[30..]);
        if (freeData < PageHeader.Size || freeData > PageSize - 2 * slots)
            return 0;

        return SlotsInRange(page, slots, freeData) ? slots : 0;
    }

    /// <summary>0 when the bytes are not a plausible page (see <see cref="CountSlots"/>), 2 when
    /// the header flags carry checksum protection (0x0200) and the checksum at 60 matches, 1
    /// otherwise.</summary>
    internal static int CheckPage(ReadOnlySpan<byte> page)
    {
        if (CountSlots(page) == 0)
            return 0;

        bool checksummed = (BinaryPrimitives.ReadUInt16LittleEndian(page[4..]) & PageHeader.FlagChecksum) != 0;
        return checksummed && PageChecksum(page) == BinaryPrimitives.ReadUInt32LittleEndian(page[60..]) ? 2 : 1;
    }
}
