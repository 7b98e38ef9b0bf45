/*
 * Declares the dialogs, prompts, path opening and action dispatch that view models request through
 * one interface.
 */
using System.Collections.Generic;

namespace LorreVex.UI.ViewModels;

/// <summary>Abstracts small native UI interactions away from pure app logic.</summary>
public interface IUiServices
{
    /// <summary>
    /// Unlike the other pickers, which return one nullable path, this returns a list of paths.
    /// </summary>
    IReadOnlyList<string> PickDatabaseFiles(string title);
    string? PickFolder(string title, string? start = null);
    string? PickSaveFile(string title, string filter, string defaultName);
    bool Confirm(string title, string message);
    void Inform(string title, string message);
    void Error(string title, string message);
    void OpenPath(string path);
    string? PickFile(string title, string filter);
    void OnUi(System.Action action);
}
