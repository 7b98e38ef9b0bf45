namespace LorreVex.Engine.Catalog;

/// <summary>
/// Allocation unit type (analog: sys.allocation_units.type).
/// </summary>
public enum AllocationUnitType : byte
{
    /// <summary>
    /// Explicit codes follow sys.allocation_units.type, and 0 is also what an unset field holds.
    /// </summary>
    Dropped = 0,
    InRow = 1,
    Lob = 2,
    RowOverflow = 3,

    /// <summary>The callers' other name for in-row data.</summary>
    InRowData = InRow,
}
