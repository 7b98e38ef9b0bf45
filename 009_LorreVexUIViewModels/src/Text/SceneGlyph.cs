namespace LorreVex.UI.ViewModels;

/// <summary>Punctuation of the reference page.</summary>
public static class SceneGlyph
{
    public const string Ellipsis = "…";
    public const string Empty = "";
    public const string Middot = "·";
    public const string MiddotSep = " · ";
    public const string SpacedMiddot = " · ";
}
