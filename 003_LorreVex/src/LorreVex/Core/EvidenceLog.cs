using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorreVex.Core;

/// <summary>One line of the evidence log; <see cref="Hash"/> chains it to the line before.</summary>
public sealed record EvidenceEntry(DateTime Time, EvidenceLevel Level, string Category, string Message, string PreviousHash, string Hash);

/// <summary>
/// The tamper-evident evidence log: every entry carries the SHA-256 of its own fields and of the
/// entry before it, and, when the log has a file, is appended to it as one JSON line.
/// </summary>
public sealed class EvidenceLog
{
    private readonly List<EvidenceEntry> entries = new();
    private readonly object gate = new();
    private readonly string? path;

    public EvidenceLog(string? jsonlPath = null)
    {
        path = jsonlPath;
        if (path != null && File.Exists(path))
            foreach (string line in File.ReadLines(path))
                if (line.Length > 0 && JsonSerializer.Deserialize<EvidenceEntry>(line) is { } e)
                    entries.Add(e);
    }

    public IReadOnlyList<EvidenceEntry> Entries { get { lock (gate) return entries.ToArray(); } }

    public void Info(string category, string message) => Write(EvidenceLevel.Info, category, message);
    public void Warn(string category, string message) => Write(EvidenceLevel.Warning, category, message);
    public void Error(string category, string message) => Write(EvidenceLevel.Error, category, message);

    private void Write(EvidenceLevel level, string category, string message)
    {
        lock (gate)
        {
            string previous = entries.Count == 0 ? "" : entries[^1].Hash;
            var time = DateTime.UtcNow;
            var entry = new EvidenceEntry(time, level, category, message, previous, HashOf(time, level, category, message, previous));
            entries.Add(entry);
            if (path != null)
                File.AppendAllText(path, JsonSerializer.Serialize(entry) + "\n");
        }
    }

    private static string HashOf(DateTime time, EvidenceLevel level, string category, string message, string previous) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{time:O}\n{level}\n{category}\n{message}\n{previous}")));

    public static string FormatLine(EvidenceEntry e) =>
        $"{e.Time.ToLocalTime():yyyy-MM-dd HH:mm:ss}  {e.Level,-7}  {e.Category}: {e.Message}";

    /// <summary>Null when every line of the log file holds its hash and the chain is unbroken, else the reason.</summary>
    public static string? Verify(string jsonlPath)
    {
        if (!File.Exists(jsonlPath)) return "Log file not found: " + jsonlPath;
        string previous = "";
        int n = 0;
        foreach (string line in File.ReadLines(jsonlPath))
        {
            n++;
            if (line.Length == 0) continue;
            EvidenceEntry? e;
            try { e = JsonSerializer.Deserialize<EvidenceEntry>(line); }
            catch (JsonException) { return $"Line {n} is not a log entry."; }
            if (e == null) return $"Line {n} is not a log entry.";
            if (e.PreviousHash != previous) return $"Line {n} does not follow the line before it.";
            if (e.Hash != HashOf(e.Time, e.Level, e.Category, e.Message, e.PreviousHash)) return $"Line {n} was changed.";
            previous = e.Hash;
        }
        return null;
    }
}
