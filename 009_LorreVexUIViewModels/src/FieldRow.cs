namespace LorreVex.UI.ViewModels;

/// <summary>A two-column key/value row, used by multiple page view models.</summary>
public sealed record FieldRow(string Field, string Value);
