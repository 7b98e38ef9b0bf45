namespace LorreVex.Storage;

/// <summary>
/// Pages of one database file, wherever they come from: a data file, a backup, a disk image or
/// memory. Page ids are page numbers within the file; pages are <see cref="DatabaseFile.PageSize"/> bytes.
/// </summary>
public interface IPageSource : IDisposable
{
    string Name { get; }

    /// <summary>The length of the file the pages make up, in bytes.</summary>
    long Length { get; }

    long PageCount { get; }

    /// <summary>Copies one page, torn-page bits restored, into <paramref name="destination"/>; false when there is no such page.</summary>
    bool TryReadPage(long pageId, Span<byte> destination);

    /// <summary>Copies raw bytes from <paramref name="offset"/>; returns how many were read.</summary>
    int ReadBytes(long offset, Span<byte> destination);
}
