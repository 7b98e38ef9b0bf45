namespace LorreVex.Export;

/// <summary>
/// Outcome bucket for one table export.
/// </summary>
public enum TableOutcome
{
    /// <summary>All selected artifacts written.</summary>
    Complete,
    /// <summary>Some artifacts skipped.</summary>
    Partial,
    /// <summary>A fatal error prevented any usable output.</summary>
    Failed,
    /// <summary>The table held no rows, and none were expected.</summary>
    Empty,

    // The other names the reports, the command line and the UI use.
    Clean = Complete,
    Recovered = Complete,
    Unreadable = Failed,
}
