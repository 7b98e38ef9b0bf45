namespace LorreVex.UI.ViewModels;

/// <summary>Page keys the recover page navigates to.</summary>
public static class Wizard
{
    public const string Report = "Reports";
}
