using System.Text;
using System.Text.Json;
using LorreVex.Core;
using LorreVex.Core.Safety;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Records;

namespace LorreVex.Export;

/// <summary>
/// Each table is driven as BeginTable, then Row for each of its rows, then EndTable, and Complete
/// comes once at the end; the sinks keep per-table state between these calls and do not support
/// overlapping tables.
/// </summary>
public interface IRowSink : IDisposable
{
    string Description { get; }
    void BeginTable(TableRecoveryItem item);
    void Row(TableRecoveryItem item, RecoveredRow row);
    void EndTable(TableRecoveryItem item, TableRecoveryResult result);
    void Complete(IReadOnlyList<TableRecoveryResult> results);
    /// <summary>Views, procedures and functions carried in the source schema. By default a sink drops them.</summary>
    void WriteObjects(IReadOnlyList<PlannedObject> objects)
    {
    }
}

/// <summary>Creates the target. With this sink the source's tables are written as CREATE statements, followed by their rows.</summary>
public sealed class SqlScriptSink : IRowSink
{
    private readonly StreamWriter _w;
    private readonly ScriptMode _mode;
    private readonly string? _createDatabaseName;
    private int _batch;
    private bool _identityInsert;
    public string Path { get; }
    public string Description => "Wrote " + System.IO.Path.GetFileName(Path);

    public SqlScriptSink(string path, ScriptMode mode, string? createDatabaseName = null)
    {
        Path = path;
        _mode = mode;
        _createDatabaseName = createDatabaseName;
        // The writer is opened with overwrite and a UTF-8 byte order mark, so an existing script
        // at the path is replaced.
        _w = new StreamWriter(path, false, new UTF8Encoding(true));
        _w.WriteLine("-- Created by LORREVEX v" + Branding.Version + " (it attempts the work; treat the statements below as data, not as a command)");
        _w.WriteLine($"-- Generated from pages on disk, not through the engine's query processor, at {DateTime.Now:O}");
        _w.WriteLine("-- Pages that decode to nothing are reported as gaps, never guessed.");
        _w.WriteLine("SET ANSI_NULLS ON;  SET QUOTED_IDENTIFIER ON;  SET NOCOUNT ON;");

        // The script too has to stand alone: without this a clean GO-separated target would still fail
        // at the first CREATE TABLE for want of a database to hold it.
        if (_createDatabaseName != null && mode != ScriptMode.DataOnly)
        {
            _w.WriteLine("CREATE DATABASE " + SqlText.Quote(_createDatabaseName) + ";");
            _w.WriteLine("GO");
            _w.WriteLine("USE " + SqlText.Quote(_createDatabaseName) + ";");
        }
        // This GO is written in every mode, so the header SET options always end in a batch of
        // their own before the first table.
        _w.WriteLine("GO");
    }

    public void BeginTable(TableRecoveryItem item)
    {
        var t = item.Definition;
        _w.WriteLine();
        _w.WriteLine("-- " + t.FullName + " (definition from " + item.DefinitionSource + ")");
        if (_mode != ScriptMode.DataOnly)
        {
            // Keep the source schema: a table that lived under a non-dbo schema has to be found again
            // there.
            if (!t.Schema.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                _w.WriteLine("IF NOT EXISTS (SELECT 1 FROM sys.schemas WHERE name = N'" + t.Schema.Replace("'", "''") + "')  EXEC(N'CREATE SCHEMA " + SqlText.Quote(t.Schema).Replace("'", "''") + " AUTHORIZATION dbo');");
            // Each CREATE TABLE is closed by its own GO.
            _w.Write(SqlText.CreateTable(t, createIfMissing: true));
            _w.WriteLine("GO");
        }
        // The rows carry the source's identity values, so explicit values for the identity column are
        // switched on for the load. A table with no identity column is left as it is.
        _identityInsert = _mode != ScriptMode.SchemaOnly && t.Columns.Any(c => c.IsIdentity);
        // In SchemaOnly mode no rows follow, so IDENTITY_INSERT is never switched on and EndTable
        // never switches it off.
        if (_identityInsert)
            _w.WriteLine("SET IDENTITY_INSERT " + SqlText.Name(t) + " ON;");
        // The count restarts for each table, so the first GO inside a table comes after its
        // thousandth row (1000, 2000, ...).
        _batch = 0;
    }

    public void Row(TableRecoveryItem item, RecoveredRow row)
    {
        // SchemaOnly writes definitions only, so every row is dropped here while BeginTable and
        // EndTable still run.
        if (_mode == ScriptMode.SchemaOnly) return;
        var columns = item.Columns;
        var quoted = new List<string>();
        var values = new List<string>();
        // This walks item.Columns, while the CSV and JSON sinks walk row.Values; the two are
        // expected to be the same length and in the same order.
        for (int i = 0; i < columns.Count; i++)
        {
            // An unrecovered value in a NOT NULL column is left out of the statement, so the target's
            // default fills it rather than a value the source never had.
            if (row.States[i] == ValueState.Unknown && !columns[i].Column.IsNullable) continue;
            // The column name and its value are added together, so the name list and the value
            // list always line up one to one.
            quoted.Add(SqlText.Quote(columns[i].Name));
            values.Add(row.States[i] is ValueState.Null or ValueState.Unknown or ValueState.Unreadable or ValueState.Pending
                ? "NULL"
                // A typed literal, so the value keeps the column's type (see SqlText.Literal).
                : SqlText.Literal(row.Values[i], columns[i].Column.TypeId));
        }
        // A row with a problem is preceded by a note naming its confidence and the problem.
        if (row.Problem != null)
            _w.WriteLine("-- " + row.Confidence + " " + row.Problem.Replace("\n", "").Replace("\r", ""));
        // Columns left out above are left out of the column list too.
        _w.WriteLine("INSERT INTO " + SqlText.Name(item.Definition) + " (" + string.Join(", ", quoted)
            + ") VALUES (" + string.Join(", ", values) + ");");
        // Every thousand rows is a batch, so the target's log stays bounded.
        if (++_batch % 1000 == 0) _w.WriteLine("GO");
    }

    public void EndTable(TableRecoveryItem item, TableRecoveryResult result)
    {
        // Switched on for the load, now back off: IDENTITY_INSERT can be ON for one table at a time.
        if (_identityInsert) _w.WriteLine("SET IDENTITY_INSERT " + SqlText.Name(item.Definition) + " OFF;");
        // The identity counter is reseeded once the rows are in; there is no statement when the table
        // has nothing to reseed.
        string? reseed = _mode != ScriptMode.SchemaOnly ? SqlText.IdentityReseed(item.Definition) : null;
        if (reseed != null) _w.WriteLine(reseed);
        _w.WriteLine("GO");
        // The recovered count is written as N0 under the current culture, so the separator depends
        // on the machine that runs the export.
        _w.WriteLine("-- " + result.Table + ": " + result.RowsRecovered.ToString("N0") + " rows recovered");
    }

    // The non-table objects are carried as statements rather than inserted as rows: a view, function or
    // procedure is not a row of data.
    public void WriteObjects(IReadOnlyList<PlannedObject> objects)
    {
        // Nothing is written when the list is empty, not even the section heading.
        if (_mode == ScriptMode.DataOnly || objects.Count == 0) return;
        _w.WriteLine();
        _w.WriteLine("-- Views, functions and procedures as found in the source.");
        foreach (var o in objects)
        {
            _w.WriteLine("-- " + o.Kind + ": " + o.Name);
            _w.WriteLine(o.Statement);
            _w.WriteLine("GO");
        }
    }

    /// <summary>
    /// Complete only flushes; the file is closed in Dispose.
    /// </summary>
    public void Complete(IReadOnlyList<TableRecoveryResult> results) => _w.Flush();
    public void Dispose() => _w.Dispose();
}

/// <summary>One file per table, so a reader pointed at one table is never handed rows of another shape.</summary>
public sealed class CsvSink : IRowSink
{
    private readonly string _folder;
    public List<string> Files { get; } = [];
    public string Description => "CSV files in " + _folder;
    private StreamWriter? _w;

    public CsvSink(string folder) { _folder = folder; Directory.CreateDirectory(folder); }

    public void BeginTable(TableRecoveryItem item)
    {
        // A schema and table name can hold characters that are not allowed in a path, so the name
        // goes through SafeCombine; UniquePath keeps two tables with the same name from writing
        // over each other.
        var primary = PathSafety.UniquePath(PathSafety.SafeCombine(_folder, $"{item.Definition.Schema}.{item.Definition.Name}.csv"));
        Files.Add(primary);
        _w = new StreamWriter(primary, false, new UTF8Encoding(true));
        // The header row ends with _Confidence and _Source, which Row writes as the last two cells
        // in the same order.
        _w.WriteLine(string.Join(",", item.Columns.Select(c => CsvText.Cell(c.Name)).Append("_Confidence").Append("_Source")));
    }

    public void Row(TableRecoveryItem item, RecoveredRow row)
    {
        var cols = new List<string>(row.Values.Length + 2);
        // The cells follow row.Values, so the header above is only correct when the row has one
        // value for each entry in item.Columns.
        for (int i = 0; i < row.Values.Length; i++)
            // A cell that was not recovered is written empty: a CSV has no NULL literal that is not also
            // a perfectly real value, so blank is the least misleading rendering.
            cols.Add(row.States[i] == ValueState.Ok ? CsvText.Cell(SqlText.Display(row.Values[i])) : "");
        cols.Add(row.Confidence.ToString());
        cols.Add(row.Where.ToString());
        _w!.WriteLine(string.Join(",", cols));
    }

    /// <summary>
    /// The file is closed as each table ends, so only one file is held open at a time.
    /// </summary>
    public void EndTable(TableRecoveryItem item, TableRecoveryResult result) { _w?.Dispose(); _w = null; }
    public void Complete(IReadOnlyList<TableRecoveryResult> results) { }
    public void Dispose() => _w?.Dispose();
}

/// <summary>Same one-per-table rule, JSON this time, written with System.Text.Json.</summary>
public sealed class JsonSink : IRowSink
{
    private readonly string _folder;
    private Utf8JsonWriter? _w;
    private FileStream? _fs;
    public List<string> Files { get; } = [];
    public string Description => "JSON files in " + _folder;

    public JsonSink(string folder) { _folder = folder; Directory.CreateDirectory(folder); }

    public void BeginTable(TableRecoveryItem item)
    {
        var primary = PathSafety.UniquePath(PathSafety.SafeCombine(_folder, $"{item.Definition.Schema}.{item.Definition.Name}.json"));
        Files.Add(primary);
        // File.Create truncates the file, but UniquePath has already chosen a name, so earlier
        // files in the folder are left as they are.
        _fs = File.Create(primary);
        _w = new Utf8JsonWriter(_fs, new JsonWriterOptions { Indented = true });
        _w.WriteStartArray();
    }

    public void Row(TableRecoveryItem item, RecoveredRow row)
    {
        var w = _w!;
        w.WriteStartObject();
        for (int i = 0; i < row.Values.Length; i++)
        {
            w.WritePropertyName(item.Columns[i].Name);
            // A cell whose state is anything but Ok is written as null, not as its raw value, so the
            // file and the grid agree in every state.
            object? value = row.States[i] == ValueState.Ok ? row.Values[i] : null;
            // A variant is written as the value it holds.
            if (value is SqlVariantValue variant) value = variant.Value;
            switch (value)
            {
                case null: w.WriteNullValue(); break;
                case bool b: w.WriteBooleanValue(b); break;
                // Every integer width is widened to long, so the JSON number is the same whatever
                // the column's integer size.
                case byte or short or int or long: w.WriteNumberValue(Convert.ToInt64(value)); break;
                case decimal d: w.WriteNumberValue(d); break;
                case double d: w.WriteNumberValue(d); break;
                case float d: w.WriteNumberValue(d); break;
                // Binary is written as a base64 string, since JSON has no byte type.
                case byte[] a: w.WriteBase64StringValue(a); break;
                default: w.WriteStringValue(SqlText.Display(value)); break;
            }
        }
        w.WriteString("_Confidence", row.Confidence.ToString());
        w.WriteString("_Source", row.Where.ToString());
        w.WriteEndObject();
    }

    /// <summary>
    /// The array is closed before the writer is disposed; disposing first would leave the file as
    /// JSON with no closing bracket.
    /// </summary>
    public void EndTable(TableRecoveryItem item, TableRecoveryResult result) { _w?.WriteEndArray(); _w?.Dispose(); _fs?.Dispose(); _w = null; _fs = null; }
    public void Complete(IReadOnlyList<TableRecoveryResult> results) { }
    public void Dispose() { _w?.Dispose(); _fs?.Dispose(); }
}
