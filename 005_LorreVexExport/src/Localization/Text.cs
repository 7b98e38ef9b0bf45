namespace Localization;

/// <summary>Display texts of the HTML export whose wording is not part of this source: each yields empty text.</summary>
internal static class Text
{
    public static string Hypothesis => "";
}
