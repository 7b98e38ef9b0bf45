namespace LorreVex.Licensing;

/// <summary>The licence in force on this machine, as the program shows it.</summary>
public sealed class LicenseStatus
{
    public bool IsLicensed { get; init; }
    public string EditionName { get; init; } = "";
    /// <summary>One line on the state: who it is licensed to, or why there is no licence.</summary>
    public string Message { get; init; } = "";
    /// <summary>The last day of the licence (UTC); null when it does not expire.</summary>
    public DateTime? Expires { get; init; }
    public string? Name { get; init; }
    public string? Company { get; init; }
}
