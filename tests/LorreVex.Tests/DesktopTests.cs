using LorreVex.UI.ViewModels;
using Xunit;

namespace LorreVex.Tests;

/// <summary>The desktop jobs, through ShellViewModel and Session with a headless window.</summary>
public class DesktopTests
{
    [Fact]
    public async Task Damaged_files_are_added_and_analysed()
    {
        var (shell, session, ui) = HeadlessUi.NewShell();
        session.AddFilesWithoutCase([TestData.File("crud.mdf")], false);
        shell.Navigate("Analyze");
        var page = (AnalyzeViewModel)shell.Current;
        await page.AnalyzeCommand.ExecuteAsync();
        Assert.Empty(ui.Errors);
        Assert.Contains(page.Damage, d => d.Component == "[dbo].[Employee]");
        Assert.Equal(706, session.Database!.Boot!.DbVersion);

        // A second analysis that cannot open its file leaves no released database behind.
        session.DamagedFiles.Clear();
        session.AddFilesWithoutCase([Path.Combine(TestData.NewFolder(), "gone.mdf")], false);
        await page.AnalyzeCommand.ExecuteAsync();
        Assert.Null(session.Database);
    }
}
