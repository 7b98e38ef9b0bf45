namespace Jm;

/// <summary>Texts of the about, licence and settings pages. Every caller's text was lost, so each gives back what it is given.</summary>
public static class Localize
{
    public static string Format(string text) => text;
}
