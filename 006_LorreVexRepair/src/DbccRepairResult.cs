namespace LorreVex.Repair;

/// <summary>The outcome of a DBCC repair run on an attached copy.</summary>
public sealed class DbccRepairResult
{
    /// <summary>The level.</summary>
    public RepairLevel Level { get; init; }

    /// <summary>The attached.</summary>
    public bool Attached { get; set; }
    /// <summary>The refused reason.</summary>
    public string? RefusedReason { get; set; }
    /// <summary>The dbcc before.</summary>
    public List<string> DbccBefore { get; } = new();
    /// <summary>The repair output.</summary>
    public List<string> RepairOutput { get; } = new();
    /// <summary>The dbcc after.</summary>
    public List<string> DbccAfter { get; } = new();
    /// <summary>The rows before.</summary>
    public Dictionary<string, long> RowsBefore { get; } = new();
    /// <summary>The rows after.</summary>
    public Dictionary<string, long> RowsAfter { get; } = new();

    /// <summary>The errors before.</summary>
    public bool ErrorsBefore => DbccBefore.Any(IsError);
    /// <summary>The clean after.</summary>
    public bool CleanAfter => Attached && !DbccAfter.Any(IsError);

    /// <summary>The rows lost.</summary>
    public Dictionary<string, long> RowsLost => RowsBefore
        .Where(kv => RowsAfter.TryGetValue(kv.Key, out long a) && a < kv.Value)
        .ToDictionary(kv => kv.Key, kv => kv.Value - RowsAfter[kv.Key]);

    /// <summary>Checks whether error.</summary>
    public static bool IsError(string m) => m.StartsWith("Msg ", StringComparison.Ordinal);
}
