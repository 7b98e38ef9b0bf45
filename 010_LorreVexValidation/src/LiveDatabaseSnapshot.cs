using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Data.SqlClient;

namespace LorreVex.Validation;

/// <summary>
/// Exposes the data files of a LIVE user database through per-drive NTFS junctions under the temp directory.
/// Each drive holding a data file is first mapped by a helper process, then linked with
/// <see cref="Directory.CreateSymbolicLink"/>; <see cref="DataFiles"/> lists the data file paths as seen
/// through those junctions. Disposing removes the junctions and releases the drive mappings.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LiveDatabaseSnapshot : IDisposable
{
    public string DatabaseName { get; }
    public List<string> DataFiles { get; } = new();
    private readonly List<(string Drive, string Target)> _junctions = new();

    private LiveDatabaseSnapshot(string db) => DatabaseName = db;

    public static LiveDatabaseSnapshot Create(SqlServerTarget server, string databaseName)
    {
        List<string> files = new();
        using (SqlConnection con = server.Open("master"))
        using (SqlCommand cmd = con.CreateCommand())
        {
            cmd.CommandText =
                "SELECT physical_name FROM sys.master_files " +
                "WHERE database_id = DB_ID(@db) AND type_desc = 'ROWS' ORDER BY file_id;";
            cmd.Parameters.AddWithValue("@db", databaseName);
            using SqlDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                files.Add(reader.GetString(0));
            }
        }
        // An empty result covers both an unknown database name (DB_ID gives NULL) and a database
        // with no ROWS files.
        if (files.Count == 0)
        {
            throw new InvalidOperationException($"Database '{databaseName}' has no user data files visible to the instance {server.Instance}.");
        }

        // Clear a customer-set READ_ONLY attribute first: the repair needs a writable database.
        try
        {
            // Failure here is ignored, so creation goes on even when the database could not be
            // made writable.
            server.Execute("ALTER DATABASE CURRENT SET READ_WRITE WITH ROLLBACK IMMEDIATE;", databaseName, 600);
        }
        catch (SqlException)
        {
            // best effort
        }

        LiveDatabaseSnapshot snapshot = new(databaseName);
        try
        {
            // Files on the same drive share one mapping and junction; drive roots compare
            // case-insensitively, so "d:\" and "D:\" reuse one entry.
            Dictionary<string, string> targetByDrive = new(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                string drive = Path.GetPathRoot(file)
                               ?? throw new InvalidOperationException($"{file} has no drive root.");
                if (!targetByDrive.TryGetValue(drive, out string? target))
                {
                    (string driveLetter, string driveName) = ResolveDriveName(
                        drive);
                    target = Path.Combine(
                        Path.GetTempPath(),
                        "LorreVex_drive_" + Guid.NewGuid().ToString("N")[..10]);
                    // The junction is recorded before it is created so that if creation throws,
                    // the catch below still disposes it and the drive mapping is released.
                    snapshot._junctions.Add((driveLetter, target)); // tracked BEFORE use: a thrown mklink must not orphan tracking
                    Directory.CreateSymbolicLink(target, driveName.TrimEnd('\\') + "\\");
                    targetByDrive[drive] = target;
                }
                // The part of the path after the drive root is appended to the junction, e.g.
                // D:\Data\a.mdf with junction X becomes X\Data\a.mdf.
                snapshot.DataFiles.Add(Path.Combine(target, file[drive.Length..]));
            }
            // Every staged path is checked only after all junctions exist, so a missing file fails
            // the whole creation and the catch undoes every mapping made so far.
            foreach (string staged in snapshot.DataFiles)
            {
                if (!File.Exists(staged))
                {
                    throw new IOException($"Staged file not visible through its junction: {Path.GetFileName(staged)}.");
                }
            }
            return snapshot;
        }
        catch
        {
            // Disposing here removes whatever junctions and mappings were made before the failure,
            // then the original exception is rethrown.
            snapshot.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Maps <paramref name="drive"/> through the helper process and returns the mapped drive letter and the
    /// drive name the junction points at, taken from the last output line of the form <c>letter|name</c>.
    /// </summary>
    private static (string DriveLetter, string DriveName) ResolveDriveName(string drive)
    {
        (int exitCode, string output) = RunHelper(
            "$root = '" + drive.Replace("'", "''") + "'; " +
            "$letter = [char[]](68..90) | Where-Object { -not (Test-Path ($_ + ':')) } | Select-Object -Last 1; " +
            "if (-not $letter) { Write-Error 'No free drive letter.'; exit 1 }; " +
            "subst ($letter + ':') $root; if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }; " +
            "Write-Output ($letter + ':|' + $letter + ':\\')");
        // Only the last line containing '|' counts, so any earlier output from the helper is
        // ignored; if none is found, or the exit code is nonzero, mapping fails.
        string? mapping = output.Split('\n')
            .Select(line => line.Trim())
            .LastOrDefault(line => line.Contains('|'));
        if (exitCode != 0 || mapping == null)
        {
            throw new InvalidOperationException(
                $"Could not map drive '{drive}': {output.Trim().Split('\n').LastOrDefault()?.Trim()}");
        }

        string[] parts = mapping.Split('|');
        return (parts[0], parts[1]);
    }

    public void Dispose()
    {
        foreach ((string driveLetter, string target) in _junctions)
        {
            try
            {
                // A junction that no longer exists is skipped; delete failures are swallowed so
                // each remaining mapping is still released.
                if (Directory.Exists(target))
                {
                    Directory.Delete(target); // never recursive: a junction deletes as a link
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            try
            {
                RunHelper("subst " + driveLetter + " /D");
            }
            catch (InvalidOperationException)
            {
            }
        }
        // Clearing the list makes a second Dispose call do nothing.
        _junctions.Clear();
    }

    /// <summary>
    /// Runs <paramref name="script"/> in the helper process and returns its exit code and combined output.
    /// </summary>
    private static (int ExitCode, string Output) RunHelper(string script)
    {
        // Arguments go through ArgumentList, so the script reaches PowerShell as a single argument
        // without manual quoting.
        ProcessStartInfo startInfo = new("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script })
        {
            startInfo.ArgumentList.Add(argument);
        }
        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the drive helper process.");
        // Standard output is read fully before standard error, so the output holds all stdout
        // lines first and then all stderr lines, not their interleaved order.
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();

        return (process.ExitCode, output);
    }
}
