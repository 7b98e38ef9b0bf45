namespace LorreVex.UI.ViewModels;

/// <summary>Texts of the repair page's working copy. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class Workspace
{
    public static string Text() => "";
    public static string TextComma() => ", ";
    public static string TextDbccMessages() => "";
    public static string TextDbccMessagesSuffix() => "";
    public static string TextLdf() => ".ldf";
    public static string TextWarn() => "Warn";
}
