using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LorreVex.UI.ViewModels;

/// <summary>
/// Runs an asynchronous task as a command.
/// <c>IsRunning</c> disables the command while work is in flight.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _run;
    private readonly Func<bool>? _can;
    private bool _running;

    public AsyncRelayCommand(Func<Task> run, Func<bool>? can = null)
    { _run = run; _can = can; }

    public event EventHandler? CanExecuteChanged;

    public bool IsRunning => _running;

    /// <summary>
    /// While a run is in flight the command is disabled whatever the predicate says, so a second
    /// click cannot start overlapping work.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_can?.Invoke() ?? true);

    /// <summary>Fire and forget — the button calls this, not ExecuteAsync</summary>
    public async void Execute(object? parameter)
    {
        await ExecuteAsync();
    }

    /// <summary>Testable core</summary>
    public async Task ExecuteAsync()
    {
        // Checked again here because ExecuteAsync can be called directly, without the button's
        // CanExecute check.
        if (!CanExecute(null)) return;
        _running = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        // The finally clears the flag even when the task throws, so a failed run never leaves the
        // command disabled.
        try { await _run(); }
        finally { _running = false; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
    }

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
