using LorreVex.Engine.Catalog;

namespace LorreVex.Engine.Reference;

/// <summary>How the damaged catalog's tables compare with a reference copy's, table by table.</summary>
public sealed class ReferenceComparison
{
    public List<TableComparison> Tables { get; } = new();

    /// <summary>The number of tables with a status (aliases count as their member).</summary>
    public int Count(CompareStatus status) => Tables.Count(t => t.Status == status);
}

/// <summary>One table of a comparison: its name, status and what differs.</summary>
public sealed record TableComparison(string Name, CompareStatus Status, List<string> Differences, SqlTable? Damaged, SqlTable? Reference);

/// <summary>A damaged table, or an orphan rowset, and the reference table chosen for it.</summary>
public sealed class TableMapping
{
    /// <summary>The damaged table's name, or <c>table_&lt;object id&gt;</c> for a rowset without one.</summary>
    public required string DamagedName { get; init; }
    /// <summary>The in-row allocation unit whose records were sampled.</summary>
    public long? DamagedAllocationUnitId { get; init; }
    /// <summary>Null for a rowset that lost its catalog entry.</summary>
    public SqlTable? DamagedTable { get; init; }
    public SqlTable? ReferenceTable { get; set; }
    public MappingConfidence Confidence { get; set; }
    /// <summary>Set when the user chose the reference table.</summary>
    public bool ManualOverride { get; set; }
    /// <summary>The row layout the damaged records are read with; null when nothing was chosen.</summary>
    public List<PhysicalColumn>? Layout { get; set; }
    /// <summary>The fraction of sampled records that fit the layout, 0 to 1.</summary>
    public double Score { get; set; }
    public int SampledRecords { get; init; }
    public string Evidence { get; set; } = "";
}

public static class CompareStatusText
{
    /// <summary>
    /// The display text of a status. The texts are hidden like <c>ComponentStatusText</c>'s, so
    /// every status yields empty text.
    /// </summary>
    public static string Text(this CompareStatus s) => "";
}
