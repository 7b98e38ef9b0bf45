namespace LorreVex.Storage;

/// <summary>
/// Opens a data file or a backup as an IPageSource: raw data file,
/// compressed backup, or plain backup.
/// </summary>
public static class PageSources
{
    /// <param name="progress">Reports 0..1 while a backup has to be scanned; a raw
    /// data file never reports. May be called from a worker thread.</param>
    /// <param name="ct">Cancels the scan; the file is closed and the cancellation
    /// exception propagates.</param>
    public static IPageSource Open(string path, Action<double>? progress = null, CancellationToken ct = default)
    {
        // Known data file extensions, or a file whose pages sit where their
        // headers say, open as a raw data file.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // A known extension skips the probe. The probe also accepts small files, so those open
        // raw.
        if (ext == FileSystemBrowser.AllFilesMdf || ext == FileSystemBrowser.AllFilesNdf || ext == FileSystemBrowser.AllFilesLdf
            || BackupPageSource.LooksLikeDataFile(path))
            return DatabaseFile.OpenRead(path);

        if (CompressedBackupPageSource.LooksCompressed(path))
        {
            var compressed = CompressedBackupPageSource.Open(path, 1, progress, ct);
            // A null result falls through to the plain backup scan.
            if (compressed != null) return compressed;
        }

        // Try a plain backup.
        IPageSource source = BackupPageSource.Open(path, progress: progress, ct: ct);
        // The plain scan yields null when it finds too few pages; the file is then opened raw.
        return source ?? DatabaseFile.OpenRead(path);
    }
}
