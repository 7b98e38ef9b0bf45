namespace LorreVex.UI.ViewModels;

/// <summary>Titles of the hex and export pages' error dialogs. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class D
{
    public const string Export = "";
    public const string Generic = "";
    public const string Patch = "";
    public const string SaveRegion = "";
    public const string Search = "";
}
