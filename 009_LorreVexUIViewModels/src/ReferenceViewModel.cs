/*
 * Drives the reference-comparison page, where healthy reference database files are added and
 * analyzed alongside the recovered files. From there the user compares structures, adjusts which
 * reference table each recovered table maps to, previews mapped rows and passes the mappings on to
 * the recovery plan. ReferenceViewModel keeps its working state in the shared Session and rebuilds
 * every bound collection from it in Refresh, so the page reflects whatever the commands left in
 * the Session. Previews turns rows read through TableReader into an all-string DataTable for
 * display. TableRow wraps a TableRecoveryItem with display strings.
 */
namespace LorreVex.UI.ViewModels;

using System.Collections.ObjectModel;
using System.Data;
using LorreVex.Core;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Reference;
using LorreVex.Engine.Records;
using LorreVex.Export;

public sealed class ReferenceViewModel : PageViewModel {
    private readonly AsyncRelayCommand addReferenceCommand;
    private readonly AsyncRelayCommand analyzeBothCommand;
    private readonly AsyncRelayCommand compareCommand;
    private readonly ObservableCollection<WorkflowStep> steps = [];
    private readonly ObservableCollection<ComparisonRow> comparison = [];
    private readonly ObservableCollection<MappingRow> mappings = [];
    private readonly ObservableCollection<SqlTable> referenceTables = [];
    private readonly RelayCommand mapCommand;
    private readonly RelayCommand unmapCommand;
    private readonly RelayCommand previewCommand;
    private readonly RelayCommand useCommand;
    private MappingRow? selectedMapping;
    private SqlTable? selectedReferenceTable;
    private DataTable? previewTable;
    private string counts = Naming.Unknown;

    public ReferenceViewModel(ShellViewModel shell) : base(shell) {
        addReferenceCommand = new AsyncRelayCommand(AddReferenceAsync);
        // Analysis needs both reference and recovered files. Only reference-file changes re-check
        // this automatically, so changes to the recovered files show up only after Refresh calls
        // AnalyzeBothCommand.Refresh.
        analyzeBothCommand = new AsyncRelayCommand(AnalyzeBothAsync, () => Session.ReferenceFiles.Count > 0 && Session.DamagedFiles.Count > 0);
        compareCommand = new AsyncRelayCommand(CompareAndMapAsync, () =>
            Session.ReferenceCatalog is not null && Session.Analysis is not null);
        // Map, unmap and preview run through GuardSync with a status message, while UseCommand
        // calls UseForPlan directly.
        mapCommand = new RelayCommand(() => GuardSync("Mapped.", Map));
        unmapCommand = new RelayCommand(() => GuardSync("Mapping cleared.", Unmap));
        previewCommand = new RelayCommand(() => GuardSync("Mapping is ready.", Preview));
        useCommand = new RelayCommand(UseForPlan);
        Session.ReferenceFiles.CollectionChanged += (_, _) => AnalyzeBothCommand.Refresh();
    }


    public AsyncRelayCommand AddReferenceCommand => addReferenceCommand;

    public AsyncRelayCommand AnalyzeBothCommand => analyzeBothCommand;

    public AsyncRelayCommand CompareCommand => compareCommand;

    public RelayCommand MapCommand => mapCommand;

    public RelayCommand UnmapCommand => unmapCommand;

    public RelayCommand PreviewCommand => previewCommand;

    public RelayCommand UseCommand => useCommand;

    public ObservableCollection<string> ReferenceFiles => Session.ReferenceFiles;

    public ObservableCollection<WorkflowStep> Steps => steps;

    public ObservableCollection<ComparisonRow> Comparison => comparison;

    public ObservableCollection<MappingRow> Mappings => mappings;

    public ObservableCollection<SqlTable> ReferenceTables => referenceTables;

    public string Counts {
        get => counts;
        private set => counts = value;
    }

    public MappingRow? SelectedMapping {
        get => selectedMapping;
        // Choosing a mapping also selects the reference table it currently points to, so the table
        // list follows the row. An unmapped row or a null selection clears the table selection.
        set {
            _ = Set(ref selectedMapping, value);
            SelectedReferenceTable = value?.Mapping.ReferenceTable;
        }
    }

    public SqlTable? SelectedReferenceTable {
        get => selectedReferenceTable;
        set => _ = Set(ref selectedReferenceTable, value);
    }

    public DataTable? PreviewTable {
        get => previewTable;
        private set => Set(ref previewTable, value);
    }

    /// <summary>
    /// Rebuilds every bound collection from the Session, so it must be called again after any
    /// command changes the Session for the page to catch up.
    /// </summary>
    public override void Refresh() {
        Steps.Clear();
        var hasDamaged = Session.DamagedFiles.Count > 0;
        var hasReference = Session.ReferenceFiles.Count > 0;
        var hasIndexes = Session.Analysis is not null && Session.ReferenceCatalog is not null;
        var hasComparison = Session.Comparison is not null;
        string[] names = [
            "Choose recovered files", "Add reference source", "Open database indexes", "Open reference indexes",
            "Compare database structures", "Match recovered names", "Check matches", "Prepare recovery plan",
            "Read rows", "Filter repaired headers", "Check restored records", "Build recovered database", "Complete recovery"
        ];
        // Flags pair with names by position, so both arrays must keep the same length and order.
        // The last flag is always false, so the final step is never Done. The repair step counts
        // as done once header and DBCC repairs together exceed zero.
        bool[] done = [
            hasDamaged, hasReference, hasIndexes, hasComparison,
            hasComparison, hasComparison, Session.Mappings.Count > 0, Session.Plan is not null,
            Session.Results.Count > 0,
            Session.HeaderRepairs.Count +
            Session.DbccRepairs.Count > 0,
            Session.Validation is not null,
            Session.RecoveredDatabaseFile is not null, false
        ];
        for (var i = 0; i < names.Length; i++) {
            // A step is Ready when it is the first one or the step before it is done. For example,
            // with done[1] true and done[2] false, step 3 shows Ready; with done[1] false it shows
            // Waiting.
            Steps.Add(new WorkflowStep(i + 1, names[i], StepStatus(done[i], i == 0 || done[i - 1])));
        }
        Comparison.Clear();
        if (Session.Comparison is not null) {
            foreach (var row in Session.Comparison.Tables) {
                // Each row shows at most its first five differences. Same and NamedDifferently
                // give Pass, DifferentStructure and ColumnsMissing give Fail, and any other status
                // gives Check.
                Comparison.Add(new ComparisonRow(row.Name, CompareStatusText.Text(row.Status),
                    string.Join(SceneGlyph.SpacedMiddot, row.Differences.Take(5)),
                    row.Status is CompareStatus.Same or CompareStatus.NamedDifferently ? "Pass" :
                    row.Status is CompareStatus.DifferentStructure or CompareStatus.ColumnsMissing ? "Fail" : "Check"));
            }
        }
        Mappings.Clear();
        // Descending on a bool puts mapped rows (true) before unmapped ones, each group sorted by
        // recovered name.
        foreach (var mapping in Session.Mappings.OrderByDescending(x => x.ReferenceTable is not null)
            .ThenBy(x => x.DamagedName)) {
            Mappings.Add(new MappingRow { Mapping = mapping });
        }
        ReferenceTables.Clear();
        if (Session.ReferenceCatalog is not null) {
            foreach (var table in Session.ReferenceCatalog.UserTables) {
                ReferenceTables.Add(table);
            }
        }
        // Only statuses with a nonzero count appear, each as its text followed by the count.
        // Distinct drops enum values that repeat.
        Counts = Session.Comparison is null
            ? Naming.Unknown
            : string.Join(SceneGlyph.MiddotSep,
                Enum.GetValues<CompareStatus>().Distinct().Where(x => Session.Comparison.Count(x) > 0)
                    .Select(x => $"{CompareStatusText.Text(x)} {Session.Comparison.Count(x)}"));
        // The Counts setter stores without raising a notification, so the change is announced
        // here.
        OnPropertyChanged(nameof(Counts));
        // Both commands' availability depends on Session state that Refresh has just read, so they
        // are re-evaluated here.
        CompareCommand.Refresh();
        AnalyzeBothCommand.Refresh();
    }

    internal static string StepStatus(bool done, bool prerequisite) =>
        done ? "Done" : prerequisite ? "Ready" : "Waiting";

    private Task AddReferenceAsync() =>
        Guard("Adding reference files.", async () => {
            var paths = Session.Ui.PickDatabaseFiles("Choose a healthy copy for reference");
            // An empty pick, such as a cancelled dialog, adds nothing.
            if (paths.Count == 0) {
                return;
            }
            if (Session.Case is not null) {
                _ = await Session.AddEvidenceAsync(paths, true);
            } else {
                Session.AddFilesWithoutCase(paths, true);
            }
        });

    private Task AnalyzeBothAsync() =>
        Guard(SceneStatus.ReferenceStatus, async () => {
            // An existing analysis of the recovered files is reused, but the reference side is
            // analyzed on every run.
            if (Session.Analysis is null) {
                _ = await Session.AnalyzeAsync();
            }
            _ = await Session.AnalyzeReferenceAsync();
        });

    private Task CompareAndMapAsync() =>
        Guard(SceneStatus.CompareStructures, () => Session.CompareAndMapAsync());

    private void Map() {
        if (SelectedMapping is null || SelectedReferenceTable is null) {
            return;
        }
        // SelectedMapping.Changed makes the row redisplay after the Session updates its mapping.
        Session.SetManualMapping(SelectedMapping.Mapping, SelectedReferenceTable);
        SelectedMapping.Changed();
    }

    private void Unmap() {
        if (SelectedMapping is null) {
            return;
        }
        Session.SetManualMapping(SelectedMapping.Mapping, null);
        SelectedMapping.Changed();
    }

    private void Preview() {
        var mapping = SelectedMapping?.Mapping;
        if (mapping is null || Session.Database is null) {
            return;
        }
        // The reference table is preferred as the source of names and order, with the recovered
        // table as fallback. The layout comes from the mapping first, then from the source's data
        // rowset columns. Rows are always read from the recovered allocation unit, so previewing
        // is impossible without it.
        var source = mapping.ReferenceTable ?? mapping.DamagedTable;
        var layout = mapping.Layout ?? source?.DataRowset?.Columns;
        if (source is null || layout is null || mapping.DamagedAllocationUnitId is not { } rowset) {
            Status = SceneStatus.NeedRowsCompare;
            return;
        }
        // Asks for at most 200 rows, and Previews may lower that further.
        PreviewTable = Previews.Build(Session, rowset, ReferenceEngine.OutputFor(source, layout), 200);
        Status = $"Showing {mapping.DamagedName} rows with the names and order from {source.FullName}.";
    }

    /// <summary>
    /// Builds the plan from the current mappings and then switches to the Tables page.
    /// </summary>
    private void UseForPlan() {
        Session.BuildPlan();
        Shell.Navigate("Tables");
    }
}

public static class Previews {
    public static DataTable Build(Session session, long allocationUnit, List<OutputColumn> columns, int max) {
        // When unlicensed, the cap is the smaller of max and 50, so a request for 200 rows yields
        // 50, and 30 stays 30.
        var limit = session.License.Status.IsLicensed ? max : Math.Min(max, 50);
        var table = new DataTable();
        foreach (var column in columns) {
            _ = table.Columns.Add(Unique(table, column.Name), typeof(string));
        }
        // These two columns come after every data column, so they sit at indexes columns.Count and
        // columns.Count + 1. If a data column already uses either name, the extra column is the one
        // that gets renamed.
        _ = table.Columns.Add(Unique(table, "Confidence"), typeof(string));
        _ = table.Columns.Add(Unique(table, "Where"), typeof(string));
        var reader = new TableReader(session.Database, null);
        // Take stops the reader once the limit is reached rather than reading the whole allocation
        // unit.
        foreach (var row in reader.ReadRows(allocationUnit, columns, new(), false).Take(limit)) {
            var dataRow = table.NewRow();
            for (var i = 0; i < columns.Count; i++) {
                // States are indexed in step with columns. Values are read only for Loaded, and any
                // other state shows its name between middots.
                var value = row.States[i] switch {
                    ValueState.Loaded => SqlText.Display(row.Values![i]),
                    ValueState.Empty => SceneGlyph.Empty,
                    _ => SceneGlyph.Middot + row.States[i] + SceneGlyph.Middot
                };
                // Long values are cut to keep cells readable: a 450-character value becomes its
                // first 300 characters followed by an ellipsis.
                dataRow[i] = value.Length <= 300 ? value : value[..300] + SceneGlyph.Ellipsis;
            }
            dataRow[columns.Count] = row.Confidence.ToString();
            dataRow[columns.Count + 1] = row.Where.ToString();
            table.Rows.Add(dataRow);
        }
        return table;
    }

    /// <summary>
    /// Characters other than letters, digits, spaces and underscores become underscores, and an
    /// empty result falls back to "Column". A taken name gets a numbered suffix starting at 2:
    /// "Order-Id" becomes "Order_Id", and a second one becomes "Order_Id_2".
    /// </summary>
    private static string Unique(DataTable table, string name) {
        var cleaned = new string([.. name.Select(ch => char.IsLetterOrDigit(ch) || ch is ' ' or '_' ? ch : '_')]);
        if (cleaned.Length == 0) {
            cleaned = "Column";
        }
        var candidate = cleaned;
        var i = 2;
        while (table.Columns.Contains(candidate)) {
            candidate = $"{cleaned}_{i++}";
        }
        return candidate;
    }
}

public sealed class TableRow : ObservableObject {
    private readonly string status = Naming.Unknown;
    private readonly string catalogRows = Naming.Unknown;
    private string recovered = Naming.Unknown;
    private string failed = Naming.Unknown;
    private string validation = Naming.Unknown;
    private readonly string tone = SceneTone.Neutral;
    public required TableRecoveryItem Item { get; init; }

    public string Name => Item.Name;

    public bool Selected {
        get => Item.Selected;
        set {
            // Selection sticks only for items with allocation units. Setting true on one without
            // any stores false, yet the notification still fires so a bound checkbox reverts.
            Item.Selected = value && Item.AllocationUnits.Count > 0;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Status, CatalogRows and Tone are fixed when the row is created, while Recovered, Failed and
    /// Validation can be reassigned later.
    /// </summary>
    public string Status { get => status; init => status = value; }

    public string Source => Item.DefinitionSource;

    /// <summary>
    /// Confidence is shown only when the definition source starts with "Definition evidence",
    /// compared ordinally. Otherwise it shows Naming.Unknown.
    /// </summary>
    public string Confidence => Item.DefinitionSource.StartsWith("Definition evidence", StringComparison.Ordinal)
        ? Item.Confidence.ToString().ToUpperInvariant() : Naming.Unknown;

    public string CatalogRows { get => catalogRows; init => catalogRows = value; }

    public string Recovered { get => recovered; set => recovered = value; }

    public string Failed { get => failed; set => failed = value; }

    public string Validation { get => validation; set => validation = value; }

    public string Tone { get => tone; init => tone = value; }
}
