namespace LorreVex.UI.ViewModels;

/// <summary>One row in the damage report table. Pre-formatted
/// so the XAML can bind directly without needing a value converter.
/// </summary>
#pragma warning disable CS8618
public sealed record DamageRow(
    string Component,
    string Status,
    string Good,
    string ChecksumErrors,
    string Encrypted,
    string Damaged,
    string Missing,
    string Rows,
    string Recoverability,
    string Detail,
    string Tone);


/// <summary>One row in the file table.</summary>
public sealed record FileRow(
    string Name,
    string Size,
    string Pages,
    string FileId,
    string States);
