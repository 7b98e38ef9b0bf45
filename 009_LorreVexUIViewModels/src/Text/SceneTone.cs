namespace LorreVex.UI.ViewModels;

/// <summary>Tones of the reference page's rows.</summary>
public static class SceneTone
{
    public const string Neutral = "Neutral";
}
