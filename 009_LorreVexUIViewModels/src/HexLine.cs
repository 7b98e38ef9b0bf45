namespace LorreVex.UI.ViewModels;

/// <summary>One line of a hex view.</summary>
public sealed record HexLine(string Offset, string Hex, string Ascii, bool Differs);
