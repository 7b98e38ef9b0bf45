namespace LorreVex.Engine.Pages;

/// <summary>The fixed facts of a page.</summary>
public static class Page
{
    public const int Size = 8192;

    /// <summary>Offset of the page type byte in the header.</summary>
    public const int TypeOffset = 1;
}

public static class PageConstants
{
    public const int PagesPerExtent = 8;
}
