using LorreVex.Licensing;
using LorreVex.UI.ViewModels;

namespace LorreVex.Tests;

/// <summary>Plays the window for the view models: answers pickers from queues the test fills, keeps every message.</summary>
internal sealed class HeadlessUi : IUiServices
{
    public Queue<IReadOnlyList<string>> Files { get; } = new();
    public Queue<string?> Paths { get; } = new();
    public bool ConfirmAnswer { get; set; } = true;
    public List<string> Messages { get; } = new();
    public List<string> Errors { get; } = new();
    public List<string> Opened { get; } = new();

    public IReadOnlyList<string> PickDatabaseFiles(string title) => Files.Count > 0 ? Files.Dequeue() : [];
    public string? PickFolder(string title, string? start = null) => Paths.Count > 0 ? Paths.Dequeue() : null;
    public string? PickSaveFile(string title, string filter, string defaultName) => Paths.Count > 0 ? Paths.Dequeue() : null;
    public string? PickFile(string title, string filter) => Paths.Count > 0 ? Paths.Dequeue() : null;
    public bool Confirm(string title, string message) { Messages.Add(title + ": " + message); return ConfirmAnswer; }
    public void Inform(string title, string message) => Messages.Add(title + ": " + message);
    public void Error(string title, string message) => Errors.Add(title + ": " + message);
    public void OpenPath(string path) => Opened.Add(path);
    public void OnUi(Action action) => action();

    /// <summary>A shell on a session of its own: cases, licence and settings in a fresh folder, the licence service pointed at this machine.</summary>
    public static (ShellViewModel Shell, Session Session, HeadlessUi Ui) NewShell()
    {
        string home = TestData.NewFolder();
        var ui = new HeadlessUi();
        var settings = new AppSettings { CasesRoot = Path.Combine(home, "Cases"), LicenseEndpoint = "http://127.0.0.1:9/" };
        var session = new Session(ui, new LicenseManager(Path.Combine(home, "licence")), settings);
        return (new ShellViewModel(session), session, ui);
    }

    /// <summary>A new shell whose session has analysed <paramref name="file"/>.</summary>
    public static async Task<(ShellViewModel Shell, Session Session, HeadlessUi Ui)> Analysed(string file)
    {
        var (shell, session, ui) = NewShell();
        session.AddFilesWithoutCase([file], false);
        await session.AnalyzeAsync();
        return (shell, session, ui);
    }
}
