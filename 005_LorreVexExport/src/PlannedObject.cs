namespace LorreVex.Export;

/// <summary>
/// Objects the plan carries as statements rather than as rows: a view, function or procedure is not a
/// table, a column, a row or an index, so it keeps its own shape instead of being dressed up as one.
/// </summary>
public sealed record PlannedObject(string Name, string Kind, string Statement, string Source, int Order)
{
    /// <summary>
    /// These properties can be set after the record is built, so code holding the same instance
    /// sees the change.
    /// </summary>
    public string? Result { get; set; }
    public bool? Created { get; set; }
    public string? ReferenceStatement { get; set; }
    /// <summary>
    /// Together with ReferenceStatement, this records whether the object was created from the
    /// reference statement rather than from Statement.
    /// </summary>
    public bool CreatedFromReference { get; set; }
}
