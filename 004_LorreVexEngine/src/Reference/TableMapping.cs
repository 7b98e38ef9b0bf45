using LorreVex.Engine.Catalog;

namespace LorreVex.Engine.Reference;

/// <summary>
/// One damaged table, or one allocation unit of it, matched to a table of the reference database.
/// The match can be changed by hand, so the matching side is settable.
/// </summary>
public sealed class TableMapping
{
    public string DamagedName { get; init; } = "";
    /// <summary>The damaged allocation unit whose rows the reference definition reads.</summary>
    public long? DamagedAllocationUnitId { get; init; }
    /// <summary>The damaged catalog's own definition, when it has one.</summary>
    public SqlTable? DamagedTable { get; init; }
    public SqlTable? ReferenceTable { get; set; }
    public MappingConfidence Confidence { get; set; }
    public double Score { get; set; }
    public string Evidence { get; set; } = "";
    public bool ManualOverride { get; set; }
    /// <summary>The physical layout the rows were read with; null means the reference table's own.</summary>
    public List<PhysicalColumn>? Layout { get; set; }
    public int SampledRecords { get; set; }
}
