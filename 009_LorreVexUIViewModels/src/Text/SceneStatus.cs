namespace LorreVex.UI.ViewModels;

/// <summary>Titles and status texts of the reference page. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class SceneStatus
{
    public const string CompareStructures = "";
    public const string NeedRowsCompare = "";
    public const string ReferenceStatus = "";
}
