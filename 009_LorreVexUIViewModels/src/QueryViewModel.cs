/*
 * Backs a SQL console over recovered data. Refresh reads the session plan into a list of tables
 * that have allocation units and a catalog of scriptable objects grouped by category, then
 * rebuilds the chips. The selected category and the find text both pass through ApplyFilter into
 * Tables. Picking a chip either templates a SELECT or loads a recovered script into Sql.
 * ExecuteAsync runs QueryRunner on a worker task with row limits set by the license, cancellable
 * through _cts. SaveResult writes the result to CSV. Refresh must run before any chips appear, and
 * Running gates all three command states.
 */
using System.Collections.ObjectModel;
using System.Data;
using LorreVex.Export;
using LorreVex.Export.Query;
using LorreVex.Licensing;

namespace LorreVex.UI.ViewModels;

/// <summary>
/// SQL console: write SELECTs against the recovered tables and browse the scripts of the
/// recovered objects, by category.
/// </summary>
public sealed class QueryViewModel : PageViewModel
{
    /// <summary>
    /// SelectedTable replaces the box text only while it still equals this hint. ExecuteAsync
    /// treats comment-only text as empty, so the hint alone never runs.
    /// </summary>
    public const string Hint =
        "-- Type a SELECT statement and press F5. Examples:\r\n" +
        "--   SELECT TOP 100 * FROM dbo.TableName;\r\n" +
        "--   SELECT Col1, COUNT(*) FROM dbo.TableName WHERE Col2 LIKE 'A%' GROUP BY Col1 ORDER BY 2 DESC;\r\n" +
        "--   SELECT ISNULL(Col, '<null>'), SUBSTRING(D, 1, 7) FROM dbo.TableName WHERE N BETWEEN 10 AND 20;\r\n";

    /// <summary>
    /// Licensed limits passed as QueryRunner's two caps. Unlicensed runs use 50 for both.
    /// </summary>
    private const int PreviewRowCap = 1_000;
    private const int ExportCap = 100_000;
    /// <summary>
    /// The chip order comes from this array. Index 0 is special: its items come from _tablesAll,
    /// not _catalog.
    /// </summary>
    private static readonly string[] CategoryNames = ["Tables", "Routines", "History", "Views", "Defaults", "Other objects"];

    /// <summary>
    /// Non-null only while a query runs, so Cancel can reach it; cleared in ExecuteAsync's finally
    /// block.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cts;
    private readonly AsyncRelayCommand _execute;
    private readonly RelayCommand _cancel;
    private readonly RelayCommand _clear;
    private readonly RelayCommand _save;

    public QueryViewModel(ShellViewModel shell) : base(shell)
    {
        // Running's setter refreshes this, so Execute greys out for the duration of a query.
        _execute = new AsyncRelayCommand(ExecuteAsync, () => Session.Analysis is not null && !Running);
        _cancel = new RelayCommand(() => _cts?.Cancel(), () => Running);
        _clear = new RelayCommand(() => { Sql = ""; Result = null; Status = ""; });
        // Save needs at least one result row and no query in flight.
        _save = new RelayCommand(() => GuardSync("Save results", SaveResult),
            () => Result is { Rows.Count: > 0 } && !Running);
    }

    // The recovered tables, in recovery-root order, listed for the chips.
    private List<string> _tablesAll = [];

    // All recovered objects, by category, with the script that recreates each.
    private readonly Dictionary<string, List<(string Name, string Statement, string Source)>> _catalog = [];

    // The category whose items the chips show.
    private string _selected = CategoryNames[0];

    public AsyncRelayCommand ExecuteCommand => _execute;
    public RelayCommand CancelCommand => _cancel;
    public RelayCommand ClearCommand => _clear;
    public RelayCommand SaveCommand => _save;

    /// <summary>The selected category's items, filtered by <see cref="Find"/>.</summary>
    public ObservableCollection<string> Tables { get; } = [];

    /// <summary>Category chips (Tables, Routines, History, Views, Defaults, Other), each with its item count.</summary>
    public ObservableCollection<string> Categories { get; } = [];

    private string? _category;
    public string? SelectedCategory
    {
        get => _category;
        set
        {
            // Chip labels carry counts, so the category is found by prefix, for example "Views
            // (12)" selects Views. Clearing the picked object keeps a stale chip from staying
            // highlighted in the new category.
            if (!Set(ref _category, value) || value is null) return;
            _selected = CategoryNames.FirstOrDefault(c => value.StartsWith(c, StringComparison.Ordinal)) ?? CategoryNames[0];
            _selectedObject = null;
            OnPropertyChanged(nameof(SelectedTable));
            ApplyFilter();
        }
    }

    private string _sql = Hint;
    public string Sql { get => _sql; set => Set(ref _sql, value); }

    private string _find = "";
    /// <summary>Filters the chips by name (substring, case-insensitive), so a wide database
    /// isn't an endless wall of chips.</summary>
    public string Find
    {
        get => _find;
        set { if (Set(ref _find, value)) ApplyFilter(); }
    }

    private DataTable? _result;
    public DataTable? Result
    {
        get => _result;
        private set { Set(ref _result, value); SaveCommand.Refresh(); }
    }

    private bool _running;
    public bool Running
    {
        get => _running;
        private set { Set(ref _running, value); ExecuteCommand.Refresh(); CancelCommand.Refresh(); SaveCommand.Refresh(); }
    }

    private string? _selectedObject;

    /// <summary>The chip picked in the selected category. Picking a table templates a query
    /// into the box; picking another object loads its recovered script.</summary>
    public string? SelectedTable
    {
        get => _selectedObject;
        set
        {
            // When Set reports no change or the value is null, nothing is reloaded.
            if (!Set(ref _selectedObject, value) || value is null) return;
            if (_selected != CategoryNames[0])
            {
                // A routine/view/etc.: its recovered script goes to the box.
                var body = _catalog.TryGetValue(_selected, out var items)
                    ? items.FirstOrDefault(x => x.Name == value) : default;
                // A tuple left at default has a null Name, which means the object wasn't found, so
                // the box stays untouched.
                if (body.Name is not null)
                {
                    // The result is a header comment naming the object and its source, then its
                    // script or a note that none was recovered.
                    Sql = $"-- {value} — recovered as a {body.Source}\n" +
                          (string.IsNullOrWhiteSpace(body.Statement) ? "-- (no script text was recovered)" : body.Statement);
                    Status = "Template loaded — edit it (EXEC / SELECT) and press F5.";
                }
                return;
            }
            // For example, "SELECT TOP 100 * FROM dbo.A;" becomes "SELECT TOP 100 * FROM dbo.B;".
            // A second line such as a WHERE clause keeps the text unchanged.
            var trimmed = Sql.Trim();
            // A fresh console (empty, default hint or a leftover single-line template) gives way;
            // anything the investigator typed stays put.
            if (trimmed.Length == 0 || Sql == Hint || (trimmed.StartsWith("SELECT TOP 100 * FROM ", StringComparison.Ordinal) && !trimmed.Contains('\n')))
                Sql = "SELECT TOP 100 * FROM " + value + ";";
        }
    }

    public override void Refresh()
    {
        // The plan is built lazily on first visit once an analysis exists.
        if (Session.Analysis != null && Session.Plan == null)
            Session.BuildPlan();
        // Without a plan the list is empty, and Tables shows zero.
        _tablesAll = Session.Plan?.Tables.Where(t => t.AllocationUnits.Count > 0)
                                 .Select(t => t.Name)
                                 .ToList() ?? [];
        // Catalog: the plan's scriptable objects, grouped by category. Built for every
        // category; the chips filter it to the selected one.
        _catalog.Clear();
        // Only objects whose Order is 5 or at least 30 are considered.
        foreach (var obj in Session.Plan?.Objects.Where(o =>
                     o.Order is >= 30 or 5) ?? Enumerable.Empty<PlannedObject>())
        {
            // Exact kinds are tested first; HISTORY matches as a case-insensitive substring.
            // Unmatched kinds yield null and are skipped.
            var group = obj.Kind switch
            {
                "SQL_STORED_PROCEDURE" => "Routines",
                "SQL_VIEW" => "Views",
                "CREATE DEFAULT" => "Defaults",
                "OTHER" => "Other objects",
                _ when obj.Kind.Contains("HISTORY", StringComparison.OrdinalIgnoreCase) => "History",
                _ => null,
            };
            if (group is null) continue;
            if (!_catalog.TryGetValue(group, out var list)) _catalog[group] = list = [];
            list.Add((obj.Name, obj.Statement, obj.Source));
        }

        // Keeps whichever chip was active selected after a rebuild.
        var saved = _selected;
        Categories.Clear();
        // Labels such as "Routines (1,234)" use n0 grouping. A category with no catalog entries
        // shows 0.
        foreach (var cat in CategoryNames)
            Categories.Add($"{cat} ({(cat == CategoryNames[0] ? _tablesAll.Count : (_catalog.TryGetValue(cat, out var entries) ? entries.Count : 0)):n0})");
        // This writes the field directly, bypassing the setter so the picked object isn't cleared.
        // First cannot fail, because _selected always holds a CategoryNames entry and each entry
        // gets a chip.
        _category = Categories.First(c => c.StartsWith(saved, StringComparison.Ordinal));
        OnPropertyChanged(nameof(SelectedCategory));
        ApplyFilter();
        ExecuteCommand.Refresh();
        if (Session.Analysis is null) Status = "The database isn't loaded.";
    }

    /// <summary>
    /// An empty search matches every name.
    /// </summary>
    private bool Match(string name) =>
        _find.Length == 0 || name.Contains(_find, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shows the selected category's items (the tables, or the catalog's Routines/Views/etc.)
    /// filtered by the chips search box.
    /// </summary>
    private void ApplyFilter()
    {
        Tables.Clear();
        // Tables keep plan order; other categories are sorted case-insensitively. A category
        // absent from the catalog yields nothing.
        IEnumerable<string> items =
            _selected == CategoryNames[0]
                ? _tablesAll
                : _catalog.TryGetValue(_selected, out var entries)
                    ? entries.Select(x => x.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    : [];
        foreach (var name in items.Where(Match))
            Tables.Add(name);
    }

    public async Task ExecuteAsync()
    {
        // This repeats the command's CanExecute for direct callers.
        if (Session.Analysis is null || Running) return;
        var sql = Sql;
        // Only line comments count as comments; text that is entirely blank or "--" lines is
        // rejected before any work starts.
        if (sql.Split('\n').All(l => l.Trim().Length == 0 || l.TrimStart().StartsWith("--", StringComparison.Ordinal)))
        { Status = "Write a SELECT statement first."; return; }

        // The license is read once, so both caps and the status text agree for this run.
        var licensed = Session.License.Status.IsLicensed;
        var cap = 50;
        // A local copy lets finally dispose exactly this source.
        var cts = new System.Threading.CancellationTokenSource();
        _cts = cts;
        Running = true;
        Status = "Reading…";
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var token = cts.Token;
            // Progress is marshalled back through Session.Ui.OnUi. The Running check stops a late
            // progress callback from overwriting the final status.
            var outcome = await Task.Run(() => QueryRunner.Run(
                Session, sql, licensed ? PreviewRowCap : cap, licensed ? ExportCap : cap, token,
                rows => Session.Ui.OnUi(() =>
                {
                    if (Running) Status = $"Reading… {rows:n0} rows read so far…";
                })));
            Result = outcome.Table;
            // For example: "1,000 rows · 52,340 records read · 3.2 s", plus truncation and
            // skipped-record suffixes when they apply.
            Status = $"{outcome.Table.Rows.Count:n0} rows · {outcome.RowsRead:n0} records read · "
                     + $"{sw.Elapsed.TotalSeconds:0.0} s"
                     + (outcome.Truncated
                         ? (licensed ? " · preview capped at 100,000 rows." : $" · locked preview capped at {cap} rows — activate a license for the full 100,000-row cap.")
                         : "")
                     + (outcome.InvalidRecords > 0
                         ? $" · {outcome.InvalidRecords:n0} damaged records skipped."
                         : "");
        }
        catch (SqlQueryException ex) { Status = ex.Message; }
        catch (OperationCanceledException) { Status = "Query cancelled."; }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        { Status = $"Read failed: {ex.Message}"; }
        finally
        {
            // Resetting Running re-enables Execute and disables Cancel and Save-blocking.
            Running = false;
            _cts = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Export must be licensed, or this throws with LicenseManager's explanation.
    /// </summary>
    private void SaveResult()
    {
        var table = Result;
        if (table is null) return;
        if (!Session.License.Allows(Feature.Export))
            throw new UnauthorizedAccessException(LicenseManager.Explain(Feature.Export));
        // The case's recovered folder is used when one exists; otherwise the user picks a folder,
        // and cancelling the picker ends the save.
        var dir = Session.Case?.Recovered ?? Session.Ui.PickFolder("Save results to…");
        if (dir is null) return;
        // A non-null return is a message saying why the folder is rejected given the damaged and
        // reference input files; it is raised as an exception.
        var unsafeDir = LorreVex.Core.Safety.PathSafety.ValidateOutputFolder(dir,
            Session.DamagedFiles.Concat(Session.ReferenceFiles));
        if (unsafeDir is not null) throw new InvalidOperationException(unsafeDir);
        // The file name is stamped with local time to the second.
        var file = Path.Combine(dir, $"query-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        QueryRunner.SaveCsv(table, file);
        Status = $"{table.Rows.Count:n0} rows saved to {file}.";
    }
}
