namespace LorreVex.Validation;

/// <summary>One check of the final validation: its step, what was checked, the verdict and the detail.</summary>
public sealed record ValidationCheck(string Step, string Name, bool Passed, string Detail);

/// <summary>The final validation of a recovery: the verdict, the checks behind it and the reasons against it.</summary>
public sealed class ValidationReport
{
    public FinalStatus Status { get; set; } = FinalStatus.NotValidated;
    public List<ValidationCheck> Checks { get; } = new();
    public List<string> Reasons { get; } = new();
    /// <summary>Rows read back from the output per table, keyed by table name (case-insensitive).</summary>
    public Dictionary<string, long> RowsInOutput { get; } = new(StringComparer.OrdinalIgnoreCase);
}
