namespace LorreVex.Core;

/// <summary>A case: one folder holding the evidence, the recovered output, the reports and the logs of one job.</summary>
public sealed class CaseFolder
{
    /// <summary>Where new cases go unless the settings say otherwise: a folder under the user's documents.</summary>
    public static string DefaultCasesRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Branding.DataFolderName, "Cases");
}
