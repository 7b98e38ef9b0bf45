/*
 * Decodes the fixed page header from the start of a page buffer by reading each field at a fixed
 * byte offset in little-endian order, and derives the page identity, the allocation-unit key and
 * the checksum and torn-bit flags from it. Static helpers sort raw type bytes into known and
 * unknown and give them display names.
 */
using System;
using System.Buffers.Binary;

namespace LorreVex.Engine.Pages;

/// <summary>
/// Decoded view of the 96-byte page header.
/// Construct via <see cref="Parse"/>.
/// </summary>
public readonly record struct PageHeader
{
    /// <summary>
    /// Page inspection only treats a header as plausible when this is 1.
    /// </summary>
    public byte HeaderVersion { get; init; }
    public PageType Type { get; init; }
    public byte TypeFlagBits { get; init; }
    public byte Level { get; init; }
    public ushort FlagBits { get; init; }
    public ushort IndexId { get; init; }
    public PageId PrevPage { get; init; }
    public ushort MinLen { get; init; }
    public PageId NextPage { get; init; }
    public ushort SlotCount { get; init; }
    public uint ObjectId { get; init; }
    public ushort FreeCount { get; init; }
    public ushort FreeData { get; init; }
    /// <summary>
    /// Read as an unsigned 32-bit value, so it is never negative and never exceeds 4294967295.
    /// </summary>
    public long PageNumber { get; init; }
    /// <summary>
    /// Read from two bytes, so the value is in 0 to 65535.
    /// </summary>
    public int FileId { get; init; }
    public ushort ReservedCount { get; init; }
    public Lsn Lsn { get; init; }
    public ushort XactReserved { get; init; }
    public ushort GhostRecordCount { get; init; }
    /// <summary>
    /// Holds bytes [60..64), the same word that is compared with the computed checksum when
    /// FlagChecksum is set.
    /// </summary>
    public uint TornBits { get; init; }

    /// <summary>IndexId in the top 16 bits, ObjectId shifted left by 16 — SQL Server's allocation unit key.</summary>
    public long AllocationUnitId => ((long)IndexId << 48) | ((long)ObjectId << 16);

    /// <summary>
    /// This test and HasTornBits look at separate bits, so both can be true; for example, FlagBits
    /// 0x0300 sets both.
    /// </summary>
    public bool HasChecksum => (FlagBits & PageHeader.FlagChecksum) != 0;
    public bool HasTornBits => (FlagBits & PageHeader.FlagTornBits) != 0;
    public PageId Id => new(FileId, PageNumber);

    /// <summary>
    /// The span must hold at least 64 bytes, or slicing and reading throw. Bytes [52..58) and
    /// [64..96) are not read.
    /// </summary>
    public static PageHeader Parse(ReadOnlySpan<byte> p) => new()
    {
        HeaderVersion = p[0],
        Type = (PageType)p[1],
        TypeFlagBits = p[2],
        Level = p[3],
        FlagBits = BinaryPrimitives.ReadUInt16LittleEndian(p[4..]),
        IndexId = BinaryPrimitives.ReadUInt16LittleEndian(p[6..]),
        PrevPage = PageId.Read(p, 8),
        MinLen = BinaryPrimitives.ReadUInt16LittleEndian(p[14..]),
        NextPage = PageId.Read(p, 16),
        SlotCount = BinaryPrimitives.ReadUInt16LittleEndian(p[22..]),
        ObjectId = BinaryPrimitives.ReadUInt32LittleEndian(p[24..]),
        FreeCount = BinaryPrimitives.ReadUInt16LittleEndian(p[28..]),
        FreeData = BinaryPrimitives.ReadUInt16LittleEndian(p[30..]),
        PageNumber = BinaryPrimitives.ReadUInt32LittleEndian(p[32..]),
        FileId = BinaryPrimitives.ReadUInt16LittleEndian(p[36..]),
        ReservedCount = BinaryPrimitives.ReadUInt16LittleEndian(p[38..]),
        Lsn = Lsn.Read(p, 40),
        XactReserved = BinaryPrimitives.ReadUInt16LittleEndian(p[50..]),
        GhostRecordCount = BinaryPrimitives.ReadUInt16LittleEndian(p[58..]),
        TornBits = BinaryPrimitives.ReadUInt32LittleEndian(p[60..]),
    };

    /// <summary>
    /// Page inspection uses this as the lowest FreeData value and slot offset it accepts, and the
    /// bytes after it as the page body.
    /// </summary>
    public const int Size = 96;

    /// <summary>Bit 8 of <see cref="FlagBits"/>: the page carries torn-page bits.</summary>
    public const ushort FlagTornBits = 0x0100;

    /// <summary>Bit 9 of <see cref="FlagBits"/>: bytes [60..64) carry the page checksum.</summary>
    public const ushort FlagChecksum = 0x0200;

    /// <summary>
    /// Raw values 18 to 20 also count as known, although they have no name. For example,
    /// (PageType)19 gives true here, while Describe shows it as "0x13".
    /// </summary>
    public static bool IsKnownType(PageType t) => t switch
    {
        PageType.Data or PageType.Index or PageType.TextMix or PageType.TextTree
            or PageType.Sort or PageType.Gam or PageType.Sgam or PageType.Iam
            or PageType.Pfs or PageType.Boot or PageType.FileHeader
            or PageType.DiffMap or PageType.MinLogMap => true,
        _ => (byte)t is >= 18 and <= 20,
    };

    /// <summary>
    /// Values without a name fall back to two-digit uppercase hex.
    /// </summary>
    public static string Describe(PageType t) => t switch
    {
        PageType.Data => "data",
        PageType.Index => "index",
        PageType.TextMix => "text/LOB mix",
        PageType.TextTree => "text/LOB tree",
        PageType.Sort => "sort",
        PageType.Gam => "GAM",
        PageType.Sgam => "SGAM",
        PageType.Iam => "IAM",
        PageType.Pfs => "PFS",
        PageType.Boot => "boot",
        PageType.FileHeader => "file header",
        PageType.DiffMap => "DIFF_MAP",
        PageType.MinLogMap => "MinLog_MAP",
        _ => $"0x{(byte)t:X2}",
    };
}
