namespace LorreVex.Storage;

/// <summary>What a database file is, as far as its extension tells.</summary>
public enum DatabaseFileKind { Unknown, PrimaryData, SecondaryData, Log }
