using System.Collections.ObjectModel;
using LorreVex.Core;

namespace LorreVex.UI.ViewModels;

/// <summary>Exportieren-Workflow — eigene Ansicht statt Wizard-Nebenpfad.</summary>
public sealed class ExportViewModel : PageViewModel
{
    public AsyncRelayCommand ExportCommand { get; }

    public ExportViewModel(ShellViewModel shell) : base(shell)
    {
        // Export can run only once an analysis exists. Refresh re-evaluates this condition.
        ExportCommand = new AsyncRelayCommand(() => Guard(D.Export, ExportAsync), () => Session.Analysis is not null);
    }

    public bool SqlScript { get; set; } = true;
    public bool Csv { get; set; } = true;
    public bool Json { get; set; }
    public bool Html { get; set; } = true;
    public bool IncludeDeleted { get; set; }

    private async Task ExportAsync()
    {
        // The script mode comes from the Recover page, so both views use the same setting.
        var recover = Shell.Page<RecoverViewModel>(I.TextLiterals.RecoverPage);
        // With BuildDatabase off, the recovery writes only the chosen output formats.
        await Session.RecoverAsync(new Session.OutputOptions
        {
            BuildDatabase = false,
            SqlScript = SqlScript,
            ScriptMode = recover.Options.ScriptMode,
            Csv = Csv,
            Json = Json,
            Html = Html,
            IncludeDeleted = IncludeDeleted
        });
        // Without a validation report the status is left empty.
        Status = Session.Validation is { } report ? DashboardViewModel.FinalStatusLabel(report.Status) + I.TextLiterals.ExportFinished : I.TextLiterals.Empty;
    }

    public override void Refresh() => ExportCommand.Refresh();
}

/// <summary>Aktive Jobs mit Fortschritt und Abbrechen.</summary>
public sealed class JobsViewModel : PageViewModel
{
    /// <summary>
    /// Laufender Zaehler fuer Erstatten der Fortschrittsanzeige via Binding.
    /// Die Job-Liste ist ein <c>ObservableCollection</c>, deren
    /// <c>CollectionChanged</c> feuert nur bei Hinzufuegen/Entfernen/Ersetzen,
    /// aber nicht wenn ein Element selbst seinen Fortschritt aendert
    /// (<see cref="RecoveryJob.Changed"/>). Ohne diesen Zaehler bliebe der
    /// Fortschrittsbalken stumm, weil der Binding nichts von der Aenderung
    /// erfaehrt.
    /// </summary>
    private int tick;
    private void Watch(RecoveryJob job) => job.Changed += OnJobChanged;

    public JobsViewModel(ShellViewModel shell) : base(shell)
    {
        // A parameter that is not a RecoveryJob is ignored.
        CancelCommand = new RelayCommand(parameter => (parameter as RecoveryJob)?.Cancel());
        foreach (var job in Session.Jobs.Jobs) Watch(job);
        Session.Jobs.Jobs.CollectionChanged += (_, change) =>
        {
            // Only added jobs are subscribed. Removed jobs are not handled here.
            if (change.NewItems is not null) foreach (RecoveryJob added in change.NewItems) Watch(added);
        };
    }

    private void OnJobChanged(RecoveryJob _)
    {
        // Raised through Session.Ui.OnUi so that the tick update and its notification run on the
        // UI side.
        Session.Ui.OnUi(PulseProgress);
    }

    private void PulseProgress()
    {
        tick++;
        OnPropertyChanged(nameof(Tick));
    }

    /// <summary>
    /// Aktualisier-Zaehler fuer den Binding.
    /// </summary>
    public int Tick => tick;

    public RelayCommand CancelCommand { get; }
    public ObservableCollection<RecoveryJob> Jobs => Session.Jobs.Jobs;
}
