namespace LorreVex.Engine.Metadata;

/// <summary>A SQL Server release and the database version its files carry.</summary>
public sealed record SqlVersionInfo(int DbVersion, string Product);

/// <summary>Names the SQL Server release that wrote a database, from the boot page's database version.</summary>
public static class SqlVersions
{
    private static readonly SqlVersionInfo[] Known =
    [
        new(515, "SQL Server 7.0"),
        new(539, "SQL Server 2000"),
        new(611, "SQL Server 2005"),
        new(612, "SQL Server 2005"),
        new(655, "SQL Server 2008"),
        new(661, "SQL Server 2008 R2"),
        new(706, "SQL Server 2012"),
        new(782, "SQL Server 2014"),
        new(852, "SQL Server 2016"),
        new(869, "SQL Server 2017"),
        new(904, "SQL Server 2019"),
        new(957, "SQL Server 2022"),
        new(998, "SQL Server 2025"),
    ];

    public static SqlVersionInfo? ForDbVersion(int dbVersion) => Known.FirstOrDefault(v => v.DbVersion == dbVersion);

    public static string Describe(int dbVersion) =>
        ForDbVersion(dbVersion) is { } v ? $"{v.Product} (database version {dbVersion})" : $"database version {dbVersion}";
}
