using System.Collections.ObjectModel;
using LorreVex.Engine.Analysis;

namespace LorreVex.UI.ViewModels;

/// <summary>The Analyze page: runs the analysis of the damaged files and shows their files and damage map.</summary>
public sealed class AnalyzeViewModel : PageViewModel
{
    private readonly AsyncRelayCommand analyze;

    public AnalyzeViewModel(ShellViewModel shell) : base(shell)
    {
        // The command can run only while at least one damaged file is loaded.
        analyze = new AsyncRelayCommand(() => Guard("Analyse", () => Session.AnalyzeAsync()), () => Session.DamagedFiles.Count > 0);
    }

    public AsyncRelayCommand AnalyzeCommand => analyze;
    public ObservableCollection<FileRow> Files { get; } = new();
    public ObservableCollection<DamageRow> Damage { get; } = new();

    public override void Refresh()
    {
        // Both lists are emptied first, so with no analysis yet the page shows empty tables rather
        // than rows from an earlier run.
        Files.Clear();
        Damage.Clear();
        var analysis = Session.Analysis;
        if (analysis is null) return;
        foreach (var f in analysis.Files)
            Files.Add(new FileRow(f.Name, f.Length.ToString("N0"), f.Pages.ToString("N0"), f.FileId.ToString(),
                string.Join(", ", f.PageStates.Select(kv => $"{kv.Key} {kv.Value:N0}"))));
        foreach (var d in analysis.DamageMap)
            Damage.Add(new DamageRow(d.Component, d.Status.Text(), d.GoodPages.ToString("N0"), d.ChecksumErrorPages.ToString("N0"),
                d.EncryptedPages.ToString("N0"), d.DamagedPages.ToString("N0"), d.MissingPages.ToString("N0"),
                d.CatalogRows.ToString("N0"), d.Recoverability.ToString(), d.Detail, d.Status.ToString()));
    }
}

/// <summary>The Ransomware Check page: the encryption assessment of the analysed files.</summary>
public sealed class RansomwareViewModel : PageViewModel
{
    public RansomwareViewModel(ShellViewModel shell) : base(shell)
    {
    }

    public EncryptionAssessment? Assessment => Session.Analysis?.Encryption;

    /// <summary>
    /// Assessment is read from the session each time, so raising the change is all a refresh needs.
    /// </summary>
    public override void Refresh() => OnPropertyChanged(nameof(Assessment));
}
