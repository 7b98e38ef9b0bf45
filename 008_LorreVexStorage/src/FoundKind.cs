namespace LorreVex.Storage;

/// <summary>What a database found on a disk is. Holds the members its callers use so far: the
/// file kinds of the scan (DataFile to BackupFile) and the labels of the disk-scan view.</summary>
public enum FoundKind { DataFile, LogFile, Fragment, Backup, BackupFile, Customer, Sqlite, User, Lab, Demo }
