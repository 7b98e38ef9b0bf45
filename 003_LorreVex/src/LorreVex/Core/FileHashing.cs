using System.Security.Cryptography;

namespace LorreVex.Core;

/// <summary>File checksums for manifests and evidence records.</summary>
public static class FileHashing
{
    /// <summary>The file's SHA-256 as upper-case hex, read with shared read access.</summary>
    public static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Reads <paramref name="input"/> to its end, writing each block to <paramref name="output"/> when
    /// there is one, and returns the SHA-256 of what was read as upper-case hex. Progress is reported
    /// under <paramref name="stage"/>.
    /// </summary>
    public static string CopyAndHash(Stream input, Stream? output, string stage, IProgress<WorkProgress>? progress, CancellationToken ct)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[4 << 20];
        long done = 0, total = input.Length;
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            hasher.AppendData(buffer, 0, read);
            output?.Write(buffer, 0, read);
            done += read;
            progress?.Report(new WorkProgress(stage, done, total));
        }
        return Convert.ToHexString(hasher.GetHashAndReset());
    }
}
