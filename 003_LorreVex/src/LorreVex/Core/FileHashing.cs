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
}
