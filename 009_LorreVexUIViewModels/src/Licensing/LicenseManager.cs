using System.Buffers.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorreVex.Core;

namespace LorreVex.Licensing;

/// <summary>
/// The licence on this machine: which features run, and how large a database may be written.
/// A licence key is <c>LVX-</c> + base64url(JSON terms) + <c>.</c> + base64url(signature), the
/// signature being ECDSA P-256/SHA-256 over the JSON bytes with the maker's private key. Only the
/// public half is built in, so only the maker can issue a key. The terms name the machine
/// (<see cref="MachineId"/>), the edition, the licensee, the features granted, an optional last
/// day and an optional size limit. The key and the purchase code it came from are kept in the
/// licence folder; without a key that passes every check the program stays unlicensed.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>The maker's public key (SubjectPublicKeyInfo, P-256). Its private half is not in this tree.</summary>
    private const string MakerPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErdqlLWVukumh0hj2IR4WTdXZxjIFRQao69oS6dk7hSCkbr3cURnuI4tMD359MOYorOWEL46YvLsrTKbU4uEpwQ==";

    private const string UnlicensedEdition = "Trial";

    private static readonly JsonSerializerOptions TermsJson = new() { PropertyNameCaseInsensitive = true };

    private readonly string keyFile;
    private readonly string purchaseCodeFile;
    private HashSet<Feature> granted = [];
    private long maxBytes;

    /// <param name="folder">Where the key and purchase code are kept; the user's local application data by default.</param>
    public LicenseManager(string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                Branding.DataFolderName);
        keyFile = Path.Combine(folder, "licence.key");
        purchaseCodeFile = Path.Combine(folder, "purchase-code.txt");
        Status = Unlicensed("No licence is active on this machine.");
        if (File.Exists(keyFile))
        {
            string? error = Apply(File.ReadAllText(keyFile));
            if (error is not null) Status = Unlicensed(error);
        }
        if (File.Exists(purchaseCodeFile)) PurchaseCode = File.ReadAllText(purchaseCodeFile).Trim();
    }

    /// <summary>Raised after a licence is activated or removed.</summary>
    public event Action<LicenseStatus>? Changed;

    public LicenseStatus Status { get; private set; }

    /// <summary>The purchase code the licence was activated from online; null for a key entered directly.</summary>
    public string? PurchaseCode { get; private set; }

    /// <summary>
    /// This machine, as licence keys name it: a hash of the machine name, the processor
    /// architecture and the operating system's machine id file where there is one.
    /// </summary>
    public string MachineId { get; } = ComputeMachineId();

    public bool Allows(Feature feature) => Status.IsLicensed && granted.Contains(feature);

    /// <summary>Why a feature is not available without a licence that grants it.</summary>
    public static string Explain(Feature feature) => feature switch
    {
        Feature.Export => "Writing recovered data (recovery, conversion, extraction, recovery images and saved results) needs a licence. The trial shows what can be recovered without writing it.",
        Feature.DeletedRecordDetails => "Listing more than 50 deleted records needs a licence.",
        Feature.RepairSafe => "Repairing a database needs a licence.",
        Feature.RepairAdvanced => "Advanced repair needs a licence that includes it.",
        Feature.GuidedRepair => "Patching pages by hand needs a licence that includes guided repair.",
        _ => "This feature needs a licence.",
    };

    /// <summary>Why data of this size may not be written under the licence in force; null when it may.</summary>
    public string? SizeProblem(long bytes)
    {
        if (!Status.IsLicensed)
            return $"No licence is active on this machine, so {Gb(bytes)} of data cannot be written.";
        if (maxBytes > 0 && bytes > maxBytes)
            return $"The data is {Gb(bytes)}; the {Status.EditionName} licence covers up to {Gb(maxBytes)}.";
        return null;
    }

    /// <summary>Keep the purchase code the current licence came from, for later online checks.</summary>
    public void RememberPurchaseCode(string code)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(purchaseCodeFile)!);
        File.WriteAllText(purchaseCodeFile, code.Trim());
        PurchaseCode = code.Trim();
    }

    /// <summary>
    /// Check a licence key and, when it passes, put it in force and keep it. Returns null on
    /// success, or why the key was refused; a refused key changes nothing.
    /// </summary>
    public string? Activate(string key)
    {
        string? error = Apply(key);
        if (error is not null) return error;
        Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
        File.WriteAllText(keyFile, Compact(key));
        Changed?.Invoke(Status);
        return null;
    }

    /// <summary>Take the licence off this machine, with its purchase code.</summary>
    public void Remove()
    {
        File.Delete(keyFile);
        File.Delete(purchaseCodeFile);
        PurchaseCode = null;
        granted = [];
        maxBytes = 0;
        Status = Unlicensed("No licence is active on this machine.");
        Changed?.Invoke(Status);
    }

    /// <summary>Verify a key and, when every check passes, set the state from its terms.</summary>
    private string? Apply(string key)
    {
        key = Compact(key);
        if (!key.StartsWith(Branding.LicenceKeyPrefix, StringComparison.OrdinalIgnoreCase))
            return $"This is not a licence key: licence keys start with {Branding.LicenceKeyPrefix}.";
        string[] parts = key[Branding.LicenceKeyPrefix.Length..].Split('.');
        byte[] terms, signature;
        try
        {
            if (parts.Length != 2) throw new FormatException();
            terms = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
        }
        catch (FormatException) { return "This licence key is incomplete or mistyped."; }

        using (var maker = ECDsa.Create())
        {
            maker.ImportSubjectPublicKeyInfo(Convert.FromBase64String(MakerPublicKey), out _);
            if (!maker.VerifyData(terms, signature, HashAlgorithmName.SHA256))
                return "This licence key was not issued by the maker.";
        }

        Terms? t;
        try { t = JsonSerializer.Deserialize<Terms>(terms, TermsJson); }
        catch (JsonException) { t = null; }
        if (t is null || string.IsNullOrWhiteSpace(t.Edition))
            return "This licence key does not hold readable licence terms.";
        if (!string.Equals(t.Machine, MachineId, StringComparison.OrdinalIgnoreCase))
            return "This licence key is for another machine.";
        if (t.Expires is { } last && DateTime.UtcNow.Date > last.Date)
            return $"This licence ended on {last:yyyy-MM-dd}.";

        granted = [.. (t.Features ?? []).Select(f => Enum.TryParse<Feature>(f, true, out var x) ? (Feature?)x : null)
                                        .OfType<Feature>()];
        maxBytes = t.MaxBytes ?? 0;
        Status = new LicenseStatus
        {
            IsLicensed = true,
            EditionName = t.Edition,
            Message = "Licensed to " + (t.Name ?? "") + (string.IsNullOrEmpty(t.Company) ? "" : " (" + t.Company + ")") + ".",
            Expires = t.Expires,
            Name = t.Name,
            Company = t.Company,
        };
        return null;
    }

    private static LicenseStatus Unlicensed(string why) => new()
    {
        IsLicensed = false,
        EditionName = UnlicensedEdition,
        Message = why,
    };

    private static string Compact(string key) => string.Concat(key.Where(c => !char.IsWhiteSpace(c)));

    private static string Gb(long bytes) => $"{bytes / 1073741824.0:F1} GB";

    private static string ComputeMachineId()
    {
        var facts = new StringBuilder("LorreVex|").Append(Environment.MachineName).Append('|')
            .Append(RuntimeInformation.OSArchitecture).Append('|');
        foreach (string file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            if (File.Exists(file)) { facts.Append(File.ReadAllText(file).Trim()); break; }
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(facts.ToString()));
        string hex = Convert.ToHexString(hash, 0, 10);
        return string.Join('-', Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>The signed terms inside a licence key.</summary>
    private sealed class Terms
    {
        public string? Edition { get; set; }
        public string? Name { get; set; }
        public string? Company { get; set; }
        public string? Machine { get; set; }
        public DateTime? Expires { get; set; }
        public string[]? Features { get; set; }
        public long? MaxBytes { get; set; }
    }
}
