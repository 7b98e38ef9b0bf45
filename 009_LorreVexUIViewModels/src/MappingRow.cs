/*
 * Wraps one damaged-to-reference table mapping as a bindable row, reading every column straight
 * from the mapping. The mapping object cannot be replaced after init, so when its contents change
 * the owner must call Changed to make the UI re-read the derived columns.
 */
using LorreVex.Engine.Reference;

namespace LorreVex.UI.ViewModels;

/// <summary>
/// A damaged↔reference table mapping as a UI row.
/// </summary>
public sealed class MappingRow : ObservableObject
{
    public required TableMapping Mapping { get; init; }
    public string Damaged => Mapping.DamagedName;
    public string Reference => Mapping.ReferenceTable?.FullName ?? "(no match in the reference file)";
    /// <summary>
    /// A hand-set mapping gets a hand marker after the upper-cased confidence, for example "HIGH
    /// ✋".
    /// </summary>
    public string Confidence => Mapping.ManualOverride ? Mapping.Confidence.ToString().ToUpperInvariant() + " ✋" : Mapping.Confidence.ToString().ToUpperInvariant();
    /// <summary>
    /// A percentage and sample count show when records were sampled or no damaged table exists; a
    /// damaged table with zero sampled records gets the schema-only text instead.
    /// </summary>
    public string Score => Mapping.SampledRecords != 0 || Mapping.DamagedTable is null ? $"{Mapping.Score:P0} · {Mapping.SampledRecords}" : "No rows: the schema was enough";
    public string Evidence => Mapping.Evidence;
    /// <summary>
    /// Only High maps to ok and Medium to info; every other confidence is shown as a warning.
    /// </summary>
    public string Tone => Mapping.Confidence switch { MappingConfidence.High => "ok", MappingConfidence.Medium => "info", _ => "warn" };

    /// <summary>
    /// Damaged is not re-announced here, so a changed damaged name would not refresh.
    /// </summary>
    public void Changed()
    {
        foreach (var p in new[] { nameof(Reference), nameof(Confidence), nameof(Score), nameof(Tone), nameof(Evidence) }) OnPropertyChanged(p);
    }
}
