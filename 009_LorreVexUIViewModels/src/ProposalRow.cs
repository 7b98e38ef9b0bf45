/*
 * Holds one proposal row as seven immutable strings, compared by value.
 */
namespace LorreVex.UI.ViewModels;

public sealed record ProposalRow(
    string Field,
    string Original,
    string Detected,
    string Reference,
    string Proposed,
    string Source,
    string Validation);
