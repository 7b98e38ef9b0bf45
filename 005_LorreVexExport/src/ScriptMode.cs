namespace LorreVex.Export;

/// <summary>
/// What to emit in each script.
/// </summary>
public enum ScriptMode
{
    /// <summary>
    /// Schema-only scripts contain table structure with no row data.
    /// </summary>
    SchemaOnly,
    DataOnly,
    SchemaAndData,
    /// <summary>Writes into the target server, with the full script beside it.</summary>
    Execute,
    /// <summary>Writes into the target server; the script, when asked for, holds schema and data.</summary>
    ExecuteWithScripts,

    // The other names callers use: a script with both schema and data.
    InsertStatements = SchemaAndData,
    Only = SchemaAndData,
}
