using LorreVex.Engine.Pages;

namespace LorreVex.Engine.Catalog;

/// <summary>In-memory mirror of one <c>sys.allocation_units</c> row.</summary>
/// <param name="Id">Allocation unit id.</param>
/// <param name="Type">DATA, LOB_DATA, or ROW_OVERFLOW_DATA.</param>
/// <param name="OwnerRowsetId">Owning rowset id (the partition rowset).</param>
/// <param name="FileGroupId">Filegroup id where the unit's extents live.</param>
/// <param name="FirstPage">First page in the unit's chain.</param>
/// <param name="RootPage">Root index page (zero for heaps).</param>
/// <param name="FirstIam">First IAM page (or <see cref="PageId.Null"/> for non-partition units).</param>
/// <param name="UsedPages">Approximate used-page count from the catalog.</param>
/// <param name="DataPages">Approximate page count if the IAM is cleared, from the catalog.</param>
public sealed record AllocationUnit(
    long Id,
    AllocationUnitType Type,
    long OwnerRowsetId,
    int FileGroupId,
    PageId FirstPage,
    PageId RootPage,
    PageId FirstIam,
    long UsedPages,
    long DataPages);
