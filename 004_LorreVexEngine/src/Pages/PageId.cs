using System.Buffers.Binary;

namespace LorreVex.Engine.Pages;

/// <summary>The address of a page — the file identifier and the page number within the file.</summary>
public readonly record struct PageId(int FileId, long Page)
{
    /// <summary>Reads a <see cref="PageId"/>: the number (4 bytes), then the file identifier (2 bytes).</summary>
    public static PageId Read(ReadOnlySpan<byte> b, int offset) =>
        new(BinaryPrimitives.ReadUInt16LittleEndian(b[(offset + 4)..]), BinaryPrimitives.ReadUInt32LittleEndian(b[offset..]));

    /// <summary>A null page identifier is <c>(0, 0)</c>.</summary>
    public bool IsNull => FileId == 0 && Page == 0;

    /// <inheritdoc/>
    public override string ToString() => $"({FileId}, {Page})";
}
