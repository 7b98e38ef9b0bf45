namespace LorreVex.Engine.Catalog;

/// <summary>
/// A foreign key constraint in the user database: the constraint's object id and name, the parent and
/// referenced table ids, and the pairs of parent and referenced column ids.
/// </summary>
public sealed record SqlForeignKey(int ObjectId, string Name, int ParentObjectId, int ReferencedObjectId,
    IReadOnlyList<(int ParentColumnId, int ReferencedColumnId)> Columns);
