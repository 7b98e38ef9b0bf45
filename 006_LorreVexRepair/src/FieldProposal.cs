namespace LorreVex.Repair;

/// <summary>
/// One field of a rebuilt page: its original, detected, reference and
/// proposed values, where the proposed value came from, the action taken and
/// the validation result.
/// </summary>
public sealed record FieldProposal(
    string Field, string? Original, string? Detected, string? Reference,
    string? Proposed, ValueOrigin Origin, string Action, string Validation);

/// <summary>
/// A rebuilt data page. OriginalPage holds the page bytes as read and
/// ProposedPage the full rebuilt image. Any warning starting with
/// "BLOCKING:" prevents the proposal from being applied.
/// </summary>
public sealed class PageReconstruction {
    public required string Title { get; init; }
    public required long PageNumber { get; init; }
    public required byte[] OriginalPage { get; init; }
    /// <summary>
    /// Holds the whole rebuilt page, not just the changed fields listed in Fields.
    /// </summary>
    public required byte[] ProposedPage { get; init; }
    public List<FieldProposal> Fields { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// True when there are no warnings; ordinal comparison means the prefix must match case
    /// exactly.
    /// </summary>
    public bool CanApply => Warnings.All(w => !w.StartsWith("BLOCKING:", StringComparison.Ordinal));
}
