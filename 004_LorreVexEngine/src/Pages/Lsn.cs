using System.Buffers.Binary;

namespace LorreVex.Engine.Pages;

/// <summary>A record locator — the logical position of a log record.</summary>
public readonly record struct Lsn(uint Vlf, uint Block, ushort Slot) : IComparable<Lsn>
{
    /// <summary>Reads an <see cref="Lsn"/> at <paramref name="offset"/>: <c>vlf</c>, <c>block</c>, <c>slot</c>.</summary>
    public static Lsn Read(ReadOnlySpan<byte> b, int offset) =>
        new(BinaryPrimitives.ReadUInt32LittleEndian(b[offset..]), BinaryPrimitives.ReadUInt32LittleEndian(b[(offset + 4)..]), BinaryPrimitives.ReadUInt16LittleEndian(b[(offset + 8)..]));

    /// <summary>The zero Lsn means null (a transaction record that does not continue another transaction).</summary>
    public bool IsZero => Vlf == 0 && Block == 0 && Slot == 0;

    /// <summary>Orders by <c>vlf</c>, then block, then slot.</summary>
    public int CompareTo(Lsn o) => Vlf != o.Vlf ? Vlf.CompareTo(o.Vlf) : Block != o.Block ? Block.CompareTo(o.Block) : Slot.CompareTo(o.Slot);

    /// <summary>The Lsn as one ordered number: 24 bits of vlf, 24 of block, 16 of slot.</summary>
    public ulong Value => ((ulong)(Vlf & 0xFFFFFF) << 40) | ((ulong)(Block & 0xFFFFFF) << 16) | Slot;

    public Lsn(ulong value) : this((uint)(value >> 40), (uint)(value >> 16) & 0xFFFFFF, (ushort)value) { }

    /// <inheritdoc/>
    public override string ToString() => $"{Vlf}:{Block}:{Slot}";
}
