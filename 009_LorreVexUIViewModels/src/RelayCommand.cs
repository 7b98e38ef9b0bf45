/*
 * Wraps a synchronous delegate as an ICommand; without a predicate, CanExecute always returns
 * true. The parameterless constructor adapts Action and Func<bool> by ignoring the parameter.
 * Bound controls re-query CanExecute only when Refresh is called.
 */
using System;
using System.Windows.Input;

namespace LorreVex.UI.ViewModels;

/// <summary>Synchronous command.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _run;
    private readonly Func<object?, bool>? _can;

    public RelayCommand(Action<object?> run, Func<object?, bool>? can = null) { _run = run; _can = can; }

    /// <summary>For a command that takes no parameter.</summary>
    public RelayCommand(Action run, Func<bool>? can = null)
        : this(_ => run(), can is null ? null : _ => can()) { }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _can?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _run(parameter);
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
