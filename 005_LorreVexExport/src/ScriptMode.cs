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
}
