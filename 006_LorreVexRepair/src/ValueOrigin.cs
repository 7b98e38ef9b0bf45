namespace LorreVex.Repair;

/// <summary>
/// Classifies how a repaired cell value was determined during repair.
/// </summary>
public enum ValueOrigin
{
    /// <summary>Value read from the damaged database (undamaged cells).</summary>
    DamagedDatabase = 0,

    /// <summary>Value copied from a reference database.</summary>
    Reference = 1,

    /// <summary>Synthetic generated value.</summary>
    Generated = 2,

    /// <summary>Value supplied by the database engineer.</summary>
    Engineer = 3,

    /// <summary>Computed value.</summary>
    Computed = 4,
}
