using System;
using System.Collections.Generic;
using System.Linq;
using LorreVex.Core;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Metadata;

namespace LorreVex.Engine.Analysis;

/// <summary>
/// The complete output of analysing an MDF: boot page, file inventory, the
/// damage map, the recovered object catalogue, and every finding produced.
/// Report generation reads only this.
/// </summary>
public sealed class AnalysisResult
{
    /// <summary>
    /// The opened format-neutral view of the analysed database.
    /// </summary>
    public required SqlDatabase Database { get; init; }
    /// <summary>
    /// Null when no catalogue was recovered; CatalogUsable then reads false.
    /// </summary>
    public DatabaseCatalog? Catalog { get; init; }

    /// <summary>
    /// Taken from Database on each read, so it always matches the opened view.
    /// </summary>
    public BootPage? Boot => Database.Boot;
    public List<FileSummary> Files { get; } = new();
    public List<DamageMapEntry> DamageMap { get; } = new();
    /// <summary>
    /// A filtered live view, re-evaluated on each enumeration, so entries added to DamageMap later
    /// appear here too.
    /// </summary>
    public IEnumerable<DamageMapEntry> Tables => DamageMap.Where(entry => entry.Kind == ComponentKind.Table);
    public List<ObjectSummary> Objects { get; } = new();
    public FindingList Findings { get; } = new();
    public EncryptionAssessment Encryption { get; set; } = new();

    /// <summary>Human-readable SQL Server version string, e.g. "Microsoft SQL Server 2019 (CU32) 15.0.4395.2".</summary>
    public string VersionText { get; set; } = "unknown";

    /// <summary>
    /// Defaults to construction time in UTC, which is when analysis started unless a caller sets
    /// it.
    /// </summary>
    public DateTime AnalysedUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Settable so it can be filled in after analysis finishes; stays zero until then.
    /// </summary>
    public TimeSpan Duration { get; set; }

    /// <summary>True when the catalogue B-trees could be walked (not just harvested).</summary>
    public bool CatalogUsable => Catalog?.IsUsable == true;
}
