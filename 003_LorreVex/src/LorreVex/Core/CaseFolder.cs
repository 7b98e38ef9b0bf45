using System.Text.Json;
using LorreVex.Core.Safety;

namespace LorreVex.Core;

/// <summary>A case: one folder holding the evidence, the recovered output, the reports and the logs of one job.</summary>
public sealed class CaseFolder
{
    /// <summary>Where new cases go unless the settings say otherwise: a folder under the user's documents.</summary>
    public static string DefaultCasesRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Branding.DataFolderName, "Cases");

    private const string InfoFile = "case.json";
    private const string LogFile = "evidence.jsonl";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private CaseFolder(string root, CaseInfo info)
    {
        Root = root;
        Info = info;
        foreach (var dir in new[] { Evidence, Recovered, Working, Reports, Logs })
            Directory.CreateDirectory(dir);
        Log = new EvidenceLog(Path.Combine(Logs, LogFile));
    }

    public string Root { get; }
    public CaseInfo Info { get; }
    /// <summary>The case's evidence log, kept in <see cref="Logs"/>.</summary>
    public EvidenceLog Log { get; }
    private string Evidence => Path.Combine(Root, "Evidence");
    public string Recovered => Path.Combine(Root, "Recovered");
    public string Working => Path.Combine(Root, "Working");
    public string Reports => Path.Combine(Root, "Reports");
    public string Logs => Path.Combine(Root, "Logs");

    /// <summary>Makes a new case folder under <paramref name="casesRoot"/>; sets the case ID and creation time on <paramref name="info"/>.</summary>
    public static CaseFolder Create(string casesRoot, CaseInfo info)
    {
        info.CreatedUtc = DateTime.UtcNow;
        string id = $"CASE-{info.CreatedUtc:yyyyMMdd-HHmmss}";
        info.CaseId = id;
        for (int n = 2; Directory.Exists(Path.Combine(casesRoot, info.CaseId)); n++)
            info.CaseId = $"{id}-{n}";
        var folder = new CaseFolder(Path.GetFullPath(Path.Combine(casesRoot, info.CaseId)), info);
        folder.Save();
        folder.Log.Info("Case", $"Case {info.CaseId} created at {folder.Root}.");
        return folder;
    }

    /// <summary>Opens an existing case folder.</summary>
    public static CaseFolder Open(string root)
    {
        var info = JsonSerializer.Deserialize<CaseInfo>(File.ReadAllText(Path.Combine(root, InfoFile)))
                   ?? throw new InvalidDataException($"{Path.Combine(root, InfoFile)} holds no case.");
        return new CaseFolder(Path.GetFullPath(root), info);
    }

    /// <summary>The cases under <paramref name="casesRoot"/> (folders holding a case file), newest first.</summary>
    public static IEnumerable<(CaseInfo Info, string Root)> List(string casesRoot)
    {
        if (!Directory.Exists(casesRoot)) return [];
        return Directory.EnumerateDirectories(casesRoot)
            .Where(dir => File.Exists(Path.Combine(dir, InfoFile)))
            .Select(dir => (Info: JsonSerializer.Deserialize<CaseInfo>(File.ReadAllText(Path.Combine(dir, InfoFile)))!, Root: dir))
            .OrderByDescending(c => c.Info.CreatedUtc)
            .ToList();
    }

    /// <summary>Writes the case details to the case file.</summary>
    public void Save() => File.WriteAllText(Path.Combine(Root, InfoFile), JsonSerializer.Serialize(Info, Json));

    /// <summary>
    /// Takes a file in as evidence: hashes it and, when <paramref name="copyIntoCase"/>, copies it into the
    /// case (never over an existing file). The record is added to the case's list and logged.
    /// </summary>
    public EvidenceFile AddEvidence(string source, bool reference, bool copyIntoCase,
        IProgress<WorkProgress>? progress, CancellationToken ct)
    {
        string? target = copyIntoCase ? PathSafety.UniquePath(Path.Combine(Evidence, Path.GetFileName(source))) : null;
        string hash;
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            var output = target is null ? null : new FileStream(target, FileMode.CreateNew, FileAccess.Write);
            try
            {
                hash = FileHashing.CopyAndHash(input, output, Path.GetFileName(source), progress, ct);
                output?.Dispose();
            }
            catch
            {
                // A copy cut short is not evidence: it is removed.
                output?.Dispose();
                if (target is not null) File.Delete(target);
                throw;
            }
        }
        var record = new EvidenceFile { SourcePath = Path.GetFullPath(source), CasePath = target, Sha256 = hash };
        (reference ? Info.ReferenceFiles : Info.OriginalFiles).Add(record);
        Save();
        Log.Info("Evidence", $"{(reference ? "Reference" : "Damaged")} file {record.SourcePath}"
            + (target is null ? " (used in place)" : " copied to " + target) + $"; SHA-256 {hash}.");
        return record;
    }
}
