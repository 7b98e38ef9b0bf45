namespace LorreVex.Core;

/// <summary>Build-wide brand constants.</summary>
public static class BrandConstants
{
    /// <summary>The edition a report carries when the caller names none.</summary>
    public const string Edition = "Workbench";
}
