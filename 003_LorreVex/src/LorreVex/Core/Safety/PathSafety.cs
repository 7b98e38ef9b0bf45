namespace LorreVex.Core.Safety;

/// <summary>
/// Keeps output away from the evidence: output folders outside the originals' folders, file names
/// that cannot climb out of their folder, and names that never overwrite an existing file.
/// </summary>
public static class PathSafety
{
    private static readonly char[] Invalid =
        Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).Distinct().ToArray();

    /// <summary>
    /// Null when <paramref name="folder"/> may take output; otherwise the reason it may not: it is,
    /// or lies under, the folder of one of the protected (evidence or original) files.
    /// </summary>
    public static string? ValidateOutputFolder(string? folder, IEnumerable<string> protectedFiles)
    {
        if (string.IsNullOrWhiteSpace(folder)) return "No output folder was given.";
        foreach (var file in protectedFiles)
        {
            if (string.IsNullOrWhiteSpace(file)) continue;
            var evidenceFolder = Path.GetDirectoryName(Path.GetFullPath(file));
            if (evidenceFolder != null && IsInside(folder, evidenceFolder))
                return $"The output folder {Path.GetFullPath(folder)} is in the folder of the evidence file {file}. Choose a folder away from the original files.";
        }
        return null;
    }

    /// <summary>The path itself when nothing exists there, else the first free "name (n).ext" beside it.</summary>
    public static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var folder = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(folder, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>The cleaned <paramref name="name"/> inside <paramref name="folder"/>; separators and ".." cannot lead out of it.</summary>
    public static string SafeCombine(string folder, string name) => Path.Combine(folder, SanitizeFileName(name));

    /// <summary>True when <paramref name="path"/> is <paramref name="folder"/> or lies under it (case-insensitive).</summary>
    public static bool IsInside(string path, string folder)
    {
        var p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var f = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (p.Equals(f, StringComparison.OrdinalIgnoreCase)) return true;
        // A root such as "C:\" or "/" keeps its separator.
        var prefix = Path.EndsInDirectorySeparator(f) ? f : f + Path.DirectorySeparatorChar;
        return p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A file name with characters invalid on Windows or Linux, and trailing dots and spaces, replaced; never empty.</summary>
    public static string SanitizeFileName(string name)
    {
        var chars = name.Select(c => c < 32 || Invalid.Contains(c) ? '_' : c).ToArray();
        var clean = new string(chars).Trim().TrimEnd('.', ' ');
        return clean.Length == 0 ? "_" : clean;
    }
}
