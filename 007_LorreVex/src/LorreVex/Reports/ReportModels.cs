namespace LorreVex.Reports;

public enum CellTone
{
    Normal, Good, Warn, Bad, Muted,
    /// <summary>The writers' name for an untoned cell.</summary>
    Default = Normal
}

/// <summary>
/// Bit flags: combine formats with |; None selects no output.
/// </summary>
[System.Flags]
public enum ReportFormats
{
    None = 0,
    Pdf = 1 << 0,
    Html = 1 << 1,
    Json = 1 << 3,
    All = Pdf | Html | Json
}
