/*
 * Backs a settings screen whose properties read and write straight through to Session.Settings, so
 * this code has no separate save step. Commands test the SQL Server connection off the UI thread,
 * detect local instances and pick a cases folder. Setting EngineerMode also notifies the session,
 * and setting DarkTheme raises ThemeChanged with the new value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jm;
using LorreVex.Core;
using LorreVex.Validation;

namespace LorreVex.UI.ViewModels;

public sealed class SettingsViewModel : ObservableObject, IRefreshable
{
    private readonly Session _session;
    private Action<bool>? _themeChanged;
    private string _status = Localize.Format("");

    /// <summary>
    /// Explicit add and remove over a private delegate; only the DarkTheme setter invokes it.
    /// </summary>
    public event Action<bool>? ThemeChanged
    {
        add { _themeChanged += value; }
        remove { _themeChanged -= value; }
    }

    public SettingsViewModel(Session session)
    {
        _session = session;
        TestCommand = new AsyncRelayCommand(() => TestAsync());
        DetectCommand = new RelayCommand(_ => Detect());
        BrowseCasesCommand = new RelayCommand(_ =>
        {
            string? folder = _session.Ui.PickFolder(Localize.Format(""), CasesRoot);
            // A null result, such as a cancelled picker, leaves CasesRoot unchanged.
            if (folder is not null) CasesRoot = folder;
        });
    }

    public AsyncRelayCommand TestCommand { get; }
    public RelayCommand DetectCommand { get; }
    public RelayCommand BrowseCasesCommand { get; }

    public List<string> Instances { get; private set; } = [];
    public string ServerStatus { get => _status; set => Set(ref _status, value); }

    public string SqlInstance { get => _session.Settings.SqlInstance; set { _session.Settings.SqlInstance = value; OnPropertyChanged(Localize.Format("")); } }
    /// <summary>
    /// Blank or whitespace input is stored as null, and a stored null reads back as the localized
    /// fallback.
    /// </summary>
    public string SqlUser { get => _session.Settings.SqlUser ?? Localize.Format(""); set { _session.Settings.SqlUser = string.IsNullOrWhiteSpace(value) ? null : value; OnPropertyChanged(Localize.Format("")); } }
    public string CasesRoot { get => _session.Settings.CasesRoot; set { _session.Settings.CasesRoot = value; OnPropertyChanged(Localize.Format("")); } }
    public bool CopyEvidence { get => _session.Settings.CopyEvidenceIntoCase; set { _session.Settings.CopyEvidenceIntoCase = value; OnPropertyChanged(Localize.Format("")); } }
    /// <summary>
    /// Unlike the other setters, this one also calls NotifyChanged on the session.
    /// </summary>
    public bool EngineerMode { get => _session.Settings.EngineerMode; set { _session.Settings.EngineerMode = value; OnPropertyChanged(Localize.Format("")); _session.NotifyChanged(); } }
    public bool DarkTheme { get => _session.Settings.DarkTheme; set { _session.Settings.DarkTheme = value; OnPropertyChanged(Localize.Format("")); _themeChanged?.Invoke(value); } }

    /// <summary>
    /// Every property reads live from Settings, so there is nothing to reload.
    /// </summary>
    public void Refresh() { }

    private async Task TestAsync()
    {
        try
        {
            // Version() runs on the thread pool so the UI is not blocked; any exception it throws
            // becomes the status text instead of propagating.
            string version = await Task.Run(() => _session.SqlServer.Version());
            ServerStatus = Localize.Format("") + version;
        }
        catch (Exception ex) { ServerStatus = Localize.Format("") + ex.Message; }
    }

    private void Detect()
    {
        // On other platforms the command does nothing, leaving Instances and ServerStatus as they
        // were.
        if (!OperatingSystem.IsWindows()) return;
        var found = SqlServerTarget.LocalInstances();
        // The list is replaced rather than mutated, so a property notification is raised for it.
        Instances = found;
        OnPropertyChanged(Localize.Format(""));
        ServerStatus = found.Count == 0 ? Localize.Format("") : found.Count + Localize.Format("");
    }
}
