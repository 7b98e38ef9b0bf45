namespace LorreVex.UI.ViewModels;

/// <summary>One row of the slot directory, surfaced.</summary>
public sealed record SlotRow(
    string Slot,
    string Offset,
    string Length,
    string Kind,
    string Columns,
    string Detail);
