namespace LorreVex.Engine.Reference;

/// <summary>Confidence in an MDF↔reference key match. Never inferred from numeric ranges.</summary>
public enum MappingConfidence
{
    /// <summary>Same name, and the sampled records fit the reference table's row layout.</summary>
    Certain,
    /// <summary>8-byte body equal byte-for-byte + decoded data equal.</summary>
    High,
    /// <summary>Stable-prefix match only, decoded data equal — or table-level mapping in a fallback report.</summary>
    Medium,
    /// <summary>Weak match; needs manual confirmation.</summary>
    Low,
    /// <summary>No reliable rule identified this candidate.</summary>
    Unknown,
    /// <summary>Set without evidence, such as a placeholder for a table with no data location.</summary>
    Asserted,
    /// <summary>A damaged table with no counterpart in the reference.</summary>
    Alone,

    // The callers' other names for the same levels.
    NeedsHelp = Low,
    Unmatched = Unknown,
}

/// <summary>Outcome of comparing one MDF candidate against the reference SQLite database.</summary>
public enum CompareStatus
{
    /// <summary>Mapped to a reference row and every logical column has the same decoded value.</summary>
    Match,
    /// <summary>Mapped to a reference row but at least one value differs (confidence ≥ Medium).</summary>
    Mismatch,
    /// <summary>No usable MDF anchor — surfaces referenced through this row cannot be recovered.</summary>
    Missing,
    /// <summary>A reference row matched the key but we could not align MDF value with reference value.</summary>
    Damaged,
    /// <summary>Reference has a row with no MDF counterpart (deleted/unsynced).</summary>
    ReferenceOnly,
    /// <summary>MDF has a candidate with no reference counterpart (deleted/empty file).</summary>
    DamagedOnly,
    /// <summary>Row decoded with confidence; both views hold the same value.</summary>
    Recoverable,
    /// <summary>A table whose columns match a reference table of another name.</summary>
    Renamed,
    /// <summary>A table that lacks columns its reference table has.</summary>
    ColumnsMissing,

    // The table-level names the callers use for the same outcomes.
    Same = Match,
    Identical = Match,
    Exact = Match,
    PresentInBoth = Match,
    DifferentStructure = Mismatch,
    Extended = Mismatch,
    MissingInDamaged = Missing,
    NamedDifferently = Renamed,
    ColumnMissing = ColumnsMissing,
}
