namespace LorreVex.UI.Services;

/// <summary>Texts of the server tools page by opaque key. They were not shipped: every one is empty.</summary>
public static class UiServices
{
    public static string T(string key) => "";
}
