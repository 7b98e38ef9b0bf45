namespace LorreVex.UI.ViewModels;

/// <summary>Placeholder of the reference page's rows. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class Naming
{
    public const string Unknown = "";
}
