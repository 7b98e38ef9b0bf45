using System;
using System.Buffers.Binary;
using LorreVex.Engine.Pages;

namespace LorreVex.Engine.Pages;

/// <summary>
/// The tail slot directory: SlotCount × uint16 offsets at the END of the page, slot i at
/// page[Length − 2(i+1) …].
/// </summary>
public static class SlotArray
{
    /// <summary>
    /// slot 0 is the last two bytes; slot 3 reads page[^8..^6], i.e. bytes 8184..8185 of an
    /// 8192-byte page.
    /// </summary>
    public static int Offset(ReadOnlySpan<byte> page, int slot) =>
        BinaryPrimitives.ReadUInt16LittleEndian(page[^(2 * (slot + 1))..]);
}
