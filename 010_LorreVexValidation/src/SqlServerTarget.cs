using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using LorreVex.Core;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace LorreVex.Validation;

/// <summary>
/// One SQL Server instance to build, attach, check and repair databases on: Windows
/// authentication when <see cref="User"/> is null, otherwise a SQL login.
/// </summary>
public class SqlServerTarget
{
    /// <summary>The instance as a data source: ".", ".\NAME", "host,port" and so on.</summary>
    public string Instance { get; init; } = ".";
    /// <summary>The SQL login; null means Windows authentication.</summary>
    public string? User { get; init; }

    /// <summary>
    /// The connection string for <paramref name="database"/>. The server certificate is trusted,
    /// because a local instance's self-signed certificate is otherwise refused by the client's
    /// default encryption.
    /// </summary>
    internal string ConnectionString(string database)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = Instance,
            InitialCatalog = database,
            TrustServerCertificate = true,
            ApplicationName = Branding.Name,
        };
        if (User is null) builder.IntegratedSecurity = true;
        else builder.UserID = User;
        return builder.ConnectionString;
    }

    /// <summary>An opened connection to <paramref name="database"/>; the caller disposes it.</summary>
    public SqlConnection Open(string database)
    {
        var connection = new SqlConnection(ConnectionString(database));
        try { connection.Open(); }
        catch { connection.Dispose(); throw; }
        return connection;
    }

    /// <summary>Runs a batch; <paramref name="timeoutSeconds"/> 0 means no limit.</summary>
    public void Execute(string sql, string database, int timeoutSeconds)
    {
        using var connection = Open(database);
        using var command = new SqlCommand(sql, connection) { CommandTimeout = timeoutSeconds };
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs a batch and returns every message the server sent, DBCC output included. Errors the
    /// batch survives come back as "Msg n, Level n, State n, Line n text" instead of being thrown;
    /// informational messages come back as their text.
    /// </summary>
    public List<string> ExecuteWithMessages(string sql, string database, int timeoutSeconds)
    {
        var messages = new List<string>();
        using var connection = Open(database);
        connection.FireInfoMessageEventOnUserErrors = true;
        connection.InfoMessage += (_, e) =>
        {
            foreach (SqlError error in e.Errors)
                messages.Add(error.Class > 10
                    ? $"Msg {error.Number}, Level {error.Class}, State {error.State}, Line {error.LineNumber} {error.Message}"
                    : error.Message);
        };
        using var command = new SqlCommand(sql, connection) { CommandTimeout = timeoutSeconds };
        command.ExecuteNonQuery();
        return messages;
    }

    /// <summary>The first column of the first row; null for no row or a NULL.</summary>
    public object? Scalar(string sql, string database)
    {
        using var connection = Open(database);
        using var command = new SqlCommand(sql, connection) { CommandTimeout = 600 };
        var value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    /// <summary>The server's product version and edition, e.g. "16.0.1000.6 Developer Edition (64-bit)".</summary>
    public string Version() =>
        Scalar("SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) + N' ' + CAST(SERVERPROPERTY('Edition') AS nvarchar(128));", "master") as string ?? "";

    /// <summary>
    /// Gives the instance's service account Modify rights on <paramref name="folder"/> and what it
    /// holds, because the server opens database and backup files under that account, not the
    /// caller's. The account comes from sys.dm_server_services, or else is the instance's virtual
    /// account (NT SERVICE\MSSQLSERVER or NT SERVICE\MSSQL$NAME).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void GrantFolderAccess(string folder)
    {
        string? account = null;
        try
        {
            account = Scalar("SELECT TOP (1) service_account FROM sys.dm_server_services WHERE servicename LIKE N'SQL Server (%';", "master") as string;
        }
        catch (SqlException)
        {
            // Reading the service list needs VIEW SERVER STATE; the virtual account is the fallback.
        }
        if (string.IsNullOrWhiteSpace(account))
        {
            var slash = Instance.IndexOf('\\');
            var name = slash < 0 ? "MSSQLSERVER" : Instance[(slash + 1)..];
            account = name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? @"NT SERVICE\MSSQLSERVER" : @"NT SERVICE\MSSQL$" + name;
        }
        IdentityReference identity = account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)
            ? new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)
            : new NTAccount(account);

        var directory = new DirectoryInfo(folder);
        var security = directory.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        directory.SetAccessControl(security);
    }

    /// <summary>The instances installed on this machine, from the registry: "." for the default one, ".\NAME" for named ones.</summary>
    [SupportedOSPlatform("windows")]
    public static List<string> LocalInstances()
    {
        var found = new List<string>();
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            if (key is null) continue;
            foreach (var name in key.GetValueNames())
            {
                var instance = name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : @".\" + name;
                if (!found.Contains(instance, StringComparer.OrdinalIgnoreCase)) found.Add(instance);
            }
        }
        return found;
    }
}
