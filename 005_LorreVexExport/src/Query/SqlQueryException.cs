namespace LorreVex.Export.Query;

/// <summary>A statement the query runner cannot parse, bind or run; its message is shown to the user.</summary>
public sealed class SqlQueryException(string message) : Exception(message);
