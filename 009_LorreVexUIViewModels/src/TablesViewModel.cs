/*
 * Lists the session's recovery-plan tables for binding and previews their live and deleted rows.
 * Refresh builds the plan when analysis exists but no plan does. It then fills Tables from the
 * plan items, matched to any results by name, and appends catalog user tables the plan lacks as
 * unselected, blocked rows. It also recomputes Summary and Notes. Preview and PreviewDeletedAsync
 * both read the Selected row and its first allocation unit, then write PreviewTable and Status.
 * The commands wrap these calls in GuardSync or Guard, and Recover navigates to the export page.
 */
using System.Collections.ObjectModel;
using System.Data;
using LorreVex.Core;
using LorreVex.Engine;
using LorreVex.Engine.Analysis;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Records;
using LorreVex.Engine.Reference;
using LorreVex.Export;
using LorreVex.Licensing;

namespace LorreVex.UI.ViewModels;

/// <summary>The tables the reconstruction will rebuild, their evidence and their preview.</summary>
public sealed class TablesViewModel : PageViewModel
{
    private string summary = "—";
    private TableRow? selected;
    private DataTable? previewTable;
    private readonly RelayCommand buildCommand, previewCommand, selectAll, selectNone, recoverCommand;
    private readonly AsyncRelayCommand deletedCommand;

    public TablesViewModel(ShellViewModel shell) : base(shell)
    {
        // Build is enabled only once analysis exists; the BuildCommand.Refresh call at the end of
        // Refresh re-evaluates that condition.
        buildCommand = new RelayCommand(() => GuardSync("Build the recovery plan", () => Session.BuildPlan()), () => Session.Analysis is not null);
        previewCommand = new RelayCommand(() => GuardSync("Preview the rows", Preview));
        deletedCommand = new AsyncRelayCommand(() => Guard("Find deleted records", PreviewDeletedAsync));
        // This reaches every listed row, including the catalog-only rows that Refresh appends.
        selectAll = new RelayCommand(() => { foreach (var row in Tables) row.Selected = true; });
        selectNone = new RelayCommand(() => { foreach (var row in Tables) row.Selected = false; });
        recoverCommand = new RelayCommand(() => Shell.Navigate(ShellViewModel.Export));
    }

    public RelayCommand BuildCommand => buildCommand;
    public RelayCommand PreviewCommand => previewCommand;
    public AsyncRelayCommand DeletedCommand => deletedCommand;
    public RelayCommand SelectAllCommand => selectAll;
    public RelayCommand SelectNoneCommand => selectNone;
    public RelayCommand RecoverCommand => recoverCommand;

    /// <summary>The tables in the order they will be written.</summary>
    public ObservableCollection<TableRow> Tables { get; } = [];

    /// <summary>Everything worth knowing about the plan.</summary>
    public ObservableCollection<string> Notes { get; } = [];

    public string Summary { get => summary; private set => Set(ref summary, value); }

    /// <summary>The table the grid below is showing.</summary>
    public TableRow? Selected
    {
        get => selected;
        set => Set(ref selected, value);
    }

    /// <summary>A scratch table of what could be rebuilt, one column per recovered column.</summary>
    public DataTable? PreviewTable { get => previewTable; private set => Set(ref previewTable, value); }

    public override void Refresh()
    {
        // Without analysis the plan stays null, so the method clears the lists and returns.
        if (Session.Analysis is not null && Session.Plan is null)
            Session.BuildPlan();

        // Clearing before the null check means a missing plan shows empty lists rather than stale
        // rows.
        Tables.Clear();
        Notes.Clear();

        var plan = Session.Plan;
        if (plan is null) return;

        foreach (var item in plan.Tables)
        {
            // Results are matched by exact, case-sensitive name and the first match is used; a
            // table with no result shows dashes.
            var result = Session.Results.FirstOrDefault(r => r.Table == item.Name);
            Tables.Add(new TableRow
            {
                Item = item,
                Status = ComponentStatusText.Text(item.AnalysisStatus),
                CatalogRows = item.DefinitionSource == "From raw pages" ? item.Definition.CatalogRowCount.ToString("#,##0") : "Catalog",
                Recovered = result?.RowsRecovered.ToString("#,##0") ?? "—",
                Failed = result is null ? "—" : (result.RowsFailedToLoad + result.RecordsInvalid).ToString("#,##0"),
                Validation = result is null ? "—" : result.Outcome switch
                {
                    TableOutcome.Recovered => "Recovered",
                    TableOutcome.Empty => "No rows",
                    _ => "Problem"
                },
                Tone = item.AnalysisStatus switch
                {
                    ComponentStatus.Healthy => "Success",
                    ComponentStatus.Partial => "Warning",
                    _ => "Blocked"
                }
            });
        }

        // Tables that exist in the file but that the plan had no definition for stay visible,
        // because "no column names" is something the user should see, not a missing row.
        var known = plan.Tables.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // known.Add returns false for names already in the plan, compared case-insensitively, so
        // each name is listed once.
        foreach (var table in Session.Analysis?.Catalog?.UserTables ?? [])
        {
            if (!known.Add(table.FullName)) continue;
            // Whether the catalog table has any columns decides both its definition-source text
            // and its status.
            bool readable = table.Columns.Count > 0;
            Tables.Add(new TableRow
            {
                Item = new TableRecoveryItem
                {
                    Definition = table,
                    AllocationUnits = [],
                    Columns = [],
                    Selected = false,
                    DefinitionSource = readable
                        ? table.DefinitionSource == "Reconstructed" ? "From raw pages" : table.DefinitionSource
                        : "Not enough information",
                    Confidence = MappingConfidence.Asserted
                },
                Status = readable ? "Found in the file" : "Data location not found",
                CatalogRows = table.DataRowset?.RowCount is > 0 ? table.DataRowset.RowCount.ToString("#,##0") : "Catalog",
                Tone = "Blocked"
            });
        }

        // For example, 12 listed rows with 10 from the plan read "12 tables — 10 can be recovered,
        // 2 were found with no column information." The rebuilt and written counts come from
        // Status prefixes.
        Summary = $"{Tables.Count:#,##0} tables — {plan.Tables.Count:#,##0} can be recovered, " +
                  $"{Tables.Count - plan.Tables.Count:#,##0} were found with no column information. " +
                  $"{Tables.Count(t => t.Status.StartsWith("Rebuilt", StringComparison.Ordinal)):#,##0} rebuilt, " +
                  $"{Tables.Count(t => t.Status.StartsWith("Written", StringComparison.Ordinal)):#,##0} written.";

        foreach (var note in plan.Notes)
            Notes.Add(note);

        BuildCommand.Refresh();
    }

    /// <summary>Rebuilds and shows the first window of the selected table's rows.</summary>
    private void Preview()
    {
        if (Selected is null) return;
        // Catalog-only rows are created with no allocation units, so they always end here.
        if (Selected.Item.AllocationUnits.Count == 0)
        {
            PreviewTable = null;
            Status = $"{Selected.Name} is a {Selected.Status.ToLowerInvariant()} table, so there is no data to rebuild.";
            return;
        }

        // Only the first allocation unit is previewed, with a row limit of 500 passed to
        // Previews.Build; the status wording depends on the license.
        PreviewTable = Previews.Build(Session, Selected.Item.AllocationUnits[0], Selected.Item.Columns, 500);
        Status = Session.License.Status.IsLicensed
            ? $"First rows of {Selected.Name}."
            : $"Free preview — first 50 rows of {Selected.Name}.";
    }

    /// <summary>Looks for rows the table's residual B-tree pages still hold,
    /// and shows them with how likely each one is and where it came from.</summary>
    private async Task PreviewDeletedAsync()
    {
        // The method returns with no status message when there is no selection, no open database,
        // or no allocation unit.
        if (Selected is null || Session.Database is null || Selected.Item.AllocationUnits.Count == 0) return;
        Status = $"Looking for deleted records in {Selected.Name}…";

        // These values are captured before the await, so the scan and the final status refer to
        // the table that was selected when the scan started.
        var database = Session.Database;
        var name = Selected.Name;
        var root = Selected.Item.AllocationUnits[0];
        var columns = Selected.Item.Columns;
        // The catalog's type codes, which is what decodes the row's fields.
        var types = Selected.Item.Definition.DataRowset?.Columns.ToList() ?? Selected.Item.Columns.Where(c => c.Physical is not null).Select(c => c.Physical).ToList();
        var stats = new DeletedScanStats();

        // The scan runs on the thread pool and fills stats as it goes.
        var found = await Task.Run(() =>
            new DeletedRecordScanner(database).Scan(root, types, columns, stats));

        // If the selection was cleared during the scan, the results are dropped and PreviewTable
        // stays unchanged.
        if (Selected is null) return;

        // One text column per recovered column, then the confidence and where each record came from.
        var preview = new DataTable();
        foreach (var column in columns)
            preview.Columns.Add(column.Name.Replace('.', '_'), typeof(string));
        preview.Columns.Add("Confidence");
        preview.Columns.Add("Evidence");

        // A licensed DeletedRecordDetails feature shows up to 5000 records; otherwise the limit is
        // 50.
        int cap = Session.License.Allows(Feature.DeletedRecordDetails) ? 5000 : 50;
        foreach (var record in found.Take(cap))
        {
            var row = preview.NewRow();
            // Index i lines up with the first columns.Count preview columns; any value not in the
            // Ok state shows its state name instead.
            for (int i = 0; i < columns.Count; i++)
                row[i] = record.Row.States[i] == ValueState.Ok ? SqlText.Display(record.Row.Values[i]) : record.Row.States[i].ToString();
            // The last two columns are always Confidence and Evidence, added after the data
            // columns.
            row[preview.Columns.Count - 2] = record.Row.Confidence.ToString();
            row[preview.Columns.Count - 1] = record.Note;
            preview.Rows.Add(row);
        }
        PreviewTable = preview;

        // found.Count is the total before the limit is applied, so it can exceed the number of
        // rows shown.
        Status = $"Deleted records in {name}: {found.Count:#,##0} found" +
                 $" — {stats.GhostRecords:#,##0} ghosts, {stats.FreeSpaceCandidates:#,##0} free-space candidates," +
                 $" {stats.DeallocatedPageRows:#,##0} from deallocated pages, {stats.ResidualCopiesOfLiveRows:#,##0} residual copies of live rows." +
                 " Nothing was written.";
    }
}
