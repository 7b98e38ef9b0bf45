using LorreVex.Core;
using LorreVex.Engine.Analysis;
using LorreVex.Engine.Reference;
using LorreVex.Export;
using LorreVex.Repair;
using LorreVex.Validation;

namespace LorreVex.Reports;

/// <summary>
/// Everything a recovery report needs, gathered in one place.
///
/// Most of the inputs are optional, since a report can be made at different
/// points in the recovery.
/// </summary>
public sealed class RecoveryReportInput
{
    /// <summary>Case details.</summary>
    public required CaseInfo Case { get; init; }

    /// <summary>
    /// Null when analysis has not been done yet; the report is still valid without it.
    /// </summary>
    public AnalysisResult? Analysis { get; init; }

    /// <summary>Human-readable name of the reference database.</summary>
    public string? ReferenceName { get; init; }

    public ReferenceComparison? Comparison { get; init; }
    /// <summary>
    /// Collections default to empty arrays rather than null, so report sections can iterate them
    /// without null checks; an empty list means that stage produced nothing or has not run.
    /// </summary>
    public IReadOnlyList<TableMapping> Mappings { get; init; } = Array.Empty<TableMapping>();

    public RecoveryPlan? Plan { get; init; }
    public IReadOnlyList<TableRecoveryResult> Results { get; init; } = Array.Empty<TableRecoveryResult>();

    public ValidationReport? Validation { get; init; }
    public IReadOnlyList<PageReconstruction> HeaderRepairs { get; init; } = Array.Empty<PageReconstruction>();
    public IReadOnlyList<PagePatch> Patches { get; init; } = Array.Empty<PagePatch>();
    public IReadOnlyList<DbccRepairResult> DbccRepairs { get; init; } = Array.Empty<DbccRepairResult>();

    /// <summary>Where the rebuilt database was written.</summary>
    public string? RecoveredDatabaseFile { get; init; }

    public IReadOnlyList<EvidenceEntry> Evidence { get; init; } = Array.Empty<EvidenceEntry>();

    /// <summary>
    /// Defaults to the shared brand edition when the caller sets nothing, so a report built without
    /// an explicit edition still carries one.
    /// </summary>
    public string Edition { get; init; } = BrandConstants.Edition;
    public string? Banner { get; init; }
}
