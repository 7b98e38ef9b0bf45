/*
 * Wraps one TableRecoveryItem as a bindable row in the export list. Selected reads and writes
 * straight through to the item and calls SelectionChanged. Apply turns a TableRecoveryResult into
 * the display strings State, Rows, Rejected and Note, and Tone and IsDone are both derived from
 * State.
 */
using LorreVex.Core;
using LorreVex.Engine;
using LorreVex.Export;
using LorreVex.Export.Database;

namespace LorreVex.UI.ViewModels;

/// <summary>One table in the export, with the outcome of writing it.</summary>
public sealed class ExportRow : ObservableObject
{
    private string state = "Waiting";
    private string rows = "—";
    private string rejected = "—";
    private string note = "—";

    public required TableRecoveryItem Item { get; init; }
    public Action? SelectionChanged { get; init; }
    public string Name => Item.Name;

    public bool Selected
    {
        get => Item.Selected;
        set
        {
            // Returning early on an unchanged value means no change notification is raised and
            // SelectionChanged is not called.
            if (Item.Selected == value) return;
            Item.Selected = value;
            OnPropertyChanged(nameof(Selected));
            SelectionChanged?.Invoke();
        }
    }

    /// <summary>
    /// Tone is computed from State, so it is announced together with every State change.
    /// </summary>
    public string State { get => state; set { Set(ref state, value); OnPropertyChanged(nameof(Tone)); } }
    public string Rows { get => rows; set => Set(ref rows, value); }
    public string Rejected { get => rejected; set => Set(ref rejected, value); }
    public string Note { get => note; set => Set(ref note, value); }

    /// <summary>
    /// For example, "Running…" maps to "Warning", and the initial "Waiting" falls through to
    /// "Muted".
    /// </summary>
    public string Tone => State switch
    {
        "Recovered" => "Success",
        "No rows" => "Warning",
        "Problem" => "Blocked",
        "Running…" => "Warning",
        _ => "Muted"
    };

    public bool IsDone => State is "Recovered" or "No rows" or "Problem";

    /// <summary>Tells bindings to read the selection again after it may have changed elsewhere.</summary>
    public void OnSelectedMaybeChanged() => OnPropertyChanged(nameof(Selected));

    public void Apply(TableRecoveryResult r)
    {
        State = r.Outcome switch { TableOutcome.Recovered => "Recovered", TableOutcome.Empty => "No rows", _ => "Problem" };
        Rows = r.RowsRecovered.ToString("#,##0");
        // Zero rejected rows shows a dash rather than "0".
        Rejected = r.RowsFailedToLoad > 0 ? r.RowsFailedToLoad.ToString("#,##0") : "—";
        // The first problem wins. Otherwise a partial count of 1234 gives "1,234 split across
        // pages", then the empty-table note, and finally a dash.
        Note = r.Problems.FirstOrDefault() ?? (r.RowsPartial > 0 ? $"{r.RowsPartial:#,##0} split across pages" : r.Empty ? "no rows were present" : "—");
    }
}
