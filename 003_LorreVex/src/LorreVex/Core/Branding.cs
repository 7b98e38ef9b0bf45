namespace LorreVex.Core;

/// <summary>The product's name and version as the program, its reports and its exports show them.</summary>
public static class Branding
{
    public const string Name = "LorreVex";
    public const string AppName = "LorreVex";
    public const string SoftwareName = "LorreVex";
    public const string CompanyName = "LorreVex";
    public const string DataFolderName = "LorreVex";
    public const string WebsiteUrl = "";
    public const string BuyUrl = "";
    public const string LicenceKeyPrefix = "LVX-";

    /// <summary>The disk-tool edition shows only the disk scan and its images.</summary>
    public const bool IsDiskTool = false;

    public static string Version { get; } =
        typeof(Branding).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
