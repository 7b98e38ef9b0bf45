using LorreVex.Engine.Analysis;

namespace LorreVex.Export;

/// <summary>
/// What the recovery run got out of one table: the runner fills the counters, the sinks may add
/// rows that failed to load, and the reports, the command line and the UI read the derived values.
/// Saved with the case checkpoint, so it stays a plain settable class.
/// </summary>
public sealed class TableRecoveryResult
{
    public string Table { get; init; } = "";
    public ComponentStatus AnalysisStatus { get; init; }
    public string DefinitionSource { get; init; } = "";
    /// <summary>Rows the catalog says the table holds; zero or less when not known.</summary>
    public long ExpectedRows { get; init; }

    /// <summary>Set when pages are damaged and there is no expected count to measure against.</summary>
    public bool CompletenessUnknown { get; set; }
    /// <summary>Set when the table held no rows and none were expected.</summary>
    public bool Empty { get; set; }
    public List<string> Problems { get; set; } = new();

    public long RowsRecovered { get; set; }
    public long RowsDeletedRecovered { get; set; }
    public long RowsPartial { get; set; }
    public long RowsFailedToLoad { get; set; }
    public long PagesRead { get; set; }
    public long PagesChecksumError { get; set; }
    public long RecordsInvalid { get; set; }

    /// <summary>More live rows came back than the catalog counted.</summary>
    public bool MoreThanCatalog => ExpectedRows > 0 && RowsRecovered > ExpectedRows;

    /// <summary>Expected rows that did not come back; -1 when that cannot be known.</summary>
    public long MissingRows => ExpectedRows <= 0 || CompletenessUnknown ? -1 : Math.Max(0, ExpectedRows - RowsRecovered);

    /// <summary>
    /// Empty when nothing was there; Recovered when rows came back with no load failure, invalid
    /// record, checksum error or missing row; Partial when rows came back with any of those;
    /// Unreadable when no row came back although some were expected or pages were damaged.
    /// </summary>
    public TableOutcome Outcome
    {
        get
        {
            var troubled = RowsFailedToLoad > 0 || RecordsInvalid > 0 || PagesChecksumError > 0 || MissingRows > 0 || CompletenessUnknown;
            if (Empty || (RowsRecovered == 0 && RowsDeletedRecovered == 0 && ExpectedRows <= 0 && !troubled)) return TableOutcome.Empty;
            if (RowsRecovered + RowsDeletedRecovered == 0) return TableOutcome.Unreadable;
            return troubled ? TableOutcome.Partial : TableOutcome.Recovered;
        }
    }
}
