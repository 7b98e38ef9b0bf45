using System;

namespace LorreVex.Engine.Catalog;

/// <summary>
/// Module backing a function, procedure, view, check, default, or rule.
/// </summary>
public sealed record SqlModule(
    int ObjectId,
    string Schema,
    string Name,
    string Type,
    int ParentObjectId,
    string Definition,
    int ParentColumnId = 0)
{
    /// <summary>
    /// Catalog type description for the type code; the code itself when it is
    /// not known.
    /// </summary>
    public string TypeText => Type switch
    {
        "V" => "SQL_VIEW",
        "P" => "SQL_STORED_PROCEDURE",
        "FN" => "SQL_SCALAR_FUNCTION",
        "IF" => "SQL_INLINE_TABLE_VALUED_FUNCTION",
        "TR" => "SQL_TRIGGER",
        "TF" => "SQL_TABLE_VALUED_FUNCTION",
        "D" => "DEFAULT_CONSTRAINT",
        "C" => "CHECK_CONSTRAINT",
        "R" => "SQL_RULE",
        _ => Type
    };

    /// <summary>
    /// True for constraint support modules.
    /// </summary>
    public bool IsConstraint => Type is "C" or "D";
}
