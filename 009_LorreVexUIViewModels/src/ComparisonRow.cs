/*
 * Immutable display row pairing a table with its comparison status, differences text and tone.
 */
namespace LorreVex.UI.ViewModels;

public sealed record ComparisonRow(string Table, string Status, string Differences, string Tone);
