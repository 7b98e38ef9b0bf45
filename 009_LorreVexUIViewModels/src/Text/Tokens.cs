namespace LorreVex.UI.ViewModels;

/// <summary>Tones of the shell's job strip.</summary>
public static class Tokens
{
    public const string Accent = "Accent";
    public const string Dim = "Dim";
    public const string Ok = "Ok";
    public const string Warn = "Warn";
}
