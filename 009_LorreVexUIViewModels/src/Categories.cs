namespace LorreVex.UI.ViewModels;

/// <summary>Evidence-log categories.</summary>
public static class Categories
{
    /// <summary>
    /// The value is the text recorded as the category.
    /// </summary>
    public const string Reference = "Reference";
}
