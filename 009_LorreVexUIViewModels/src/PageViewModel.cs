namespace LorreVex.UI.ViewModels;

/// <summary>
/// Base for a rail page. Refresh() is invoked by ShellViewModel when the page
/// becomes current.
/// </summary>
public abstract class PageViewModel : ObservableObject, IRefreshable
{
    private readonly ShellViewModel shell;
    private string status = "";

    protected PageViewModel(ShellViewModel shell)
    {
        this.shell = shell;
        // Pages live as long as the shell and never unsubscribe; only the page currently shown
        // refreshes on a session change.
        shell.Session.Changed += () =>
        {
            if (shell.Current == this) Refresh();
        };
    }

    public ShellViewModel Shell => shell;
    public Session Session => shell.Session;
    public bool EngineerMode => Session.Settings.EngineerMode;
    public string Status
    {
        get => status;
        set => Set(ref status, value);
    }

    /// <summary>Fills a format string with the current culture.</summary>
    protected static string Fmt(string format, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args);

    /// <summary>Hook for refreshing computed state when the page becomes current.</summary>
    public virtual void Refresh() { }

    /// <summary>Run <paramref name="action"/>, show failures, then refresh.</summary>
    protected async Task Guard(string title, Func<Task> action)
    {
        // Only ex.Message reaches the dialog and log, not the stack trace; Refresh runs after
        // success, cancellation or failure.
        try
        {
            // TaskCanceledException derives from OperationCanceledException, so cancelled tasks
            // are also swallowed.
            await action();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is a normal operator action, not an error.
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denied is reported as an elevation notice, not an error.
            Session.Ui.Inform("Elevation needed", ex.Message);
        }
        catch (Exception ex)
        {
            Session.Ui.Error(title, ex.Message);
            Session.Log.Error(title, ex.Message);
        }
        // An exception thrown by Refresh itself is not caught here and reaches the caller.
        Refresh();
    }

    /// <summary>Synchronous variant.</summary>
    protected void GuardSync(string title, Action action)
    {
        // Same handling rules as Guard, for work that does not await.
        try
        {
            action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (UnauthorizedAccessException ex)
        {
            Session.Ui.Inform("Elevation needed", ex.Message);
        }
        catch (Exception ex)
        {
            Session.Ui.Error(title, ex.Message);
            Session.Log.Error(title, ex.Message);
        }
        Refresh();
    }
}
