/*
 *  RowId — the 8-byte structural identity of a record
 *  ==================================================
 *
 *      page_id    u32   at offset 0
 *      file_id    u16   at offset 4
 *      slot       u16   at offset 6
 *
 *  Every on-page reference to a row is read through this one form, so
 *  callers reason about structure rather than byte dialects.
 */

using System.Buffers.Binary;

namespace LorreVex.Engine.Records;

public readonly record struct RowId(int FileId, long Page, int Slot)
{
    /// <summary>
    /// Reads the 8-byte form at o: page id from bytes 0-3, file id from 4-5, slot from 6-7, all
    /// little-endian, so o+8 must lie within b.
    /// </summary>
    public static RowId Read(ReadOnlySpan<byte> b, int o) =>
        new(BinaryPrimitives.ReadUInt16LittleEndian(b[(o + 4)..]),
            BinaryPrimitives.ReadUInt32LittleEndian(b[o..]),
            BinaryPrimitives.ReadUInt16LittleEndian(b[(o + 6)..]));

    /// <summary>The page half of the identity.</summary>
    public Pages.PageId PageId => new(FileId, Page);

    /// <summary>
    /// Prints file:page:slot, e.g. file 1, page 312, slot 4 gives "1:312:4".
    /// </summary>
    public override string ToString() => $"{FileId}:{Page}:{Slot}";
}
