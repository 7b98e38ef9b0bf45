namespace LorreVex.Storage;

/// <summary>The extensions of the files that open as raw database files (lower case, with the dot).</summary>
public static class FileSystemBrowser
{
    public const string AllFilesMdf = ".mdf";
    public const string AllFilesNdf = ".ndf";
    /// <summary>The log file: a raw database file too. A backup (.bak) is not one and goes to the backup readers.</summary>
    public const string AllFilesLdf = ".ldf";
}
