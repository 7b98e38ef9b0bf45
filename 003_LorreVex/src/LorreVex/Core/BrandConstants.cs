namespace LorreVex.Core;

/// <summary>Build-wide brand constants.</summary>
public static class BrandConstants
{
    /// <summary>The edition a report carries when the caller names none; empty for the standard edition.</summary>
    public const string Edition = "";
}
