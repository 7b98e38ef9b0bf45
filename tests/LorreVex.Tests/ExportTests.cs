using System.Text.Json;
using LorreVex.Core.Safety;
using LorreVex.Engine;
using LorreVex.Engine.Analysis;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Records;
using LorreVex.Engine.Reference;
using LorreVex.Export;
using Xunit;

namespace LorreVex.Tests;

/// <summary>The recovery plan, the recovery run and the file sinks, on crud.mdf.</summary>
public class ExportTests
{
    private static (SqlDatabase Db, RecoveryPlan Plan, AnalysisResult Analysis) Plan()
    {
        var db = SqlDatabase.Open([TestData.File("crud.mdf")]);
        var analysis = DatabaseAnalyzer.Analyze(db);
        // No mappings and no reference name: the plan uses the file's own catalogue.
        return (db, RecoveryPlan.Build(analysis, null, null), analysis);
    }

    [Fact]
    public void Plan_lists_the_tables_and_the_procedures()
    {
        var (db, plan, _) = Plan();
        // Disposes the database when the test ends.
        using var _ = db;
        Assert.Equal(["[dbo].[Employee]", "[dbo].[tblDept]"], plan.Tables.Select(t => t.Name).Order());
        Assert.All(plan.Tables, t => Assert.NotEmpty(t.AllocationUnits));
        Assert.Equal(4, plan.Tables.Single(t => t.Definition.Name == "Employee").Columns.Count);
        foreach (var proc in new[] { "DeleteDept", "FetchDept_OnId", "FetchDeptDetails", "InsertDept", "UpdateDept" })
            Assert.Contains(plan.Objects, o => o.Name == $"[dbo].[{proc}]" && o.Statement.Contains(proc));
        // ObjectsToWrite follows WriteProgrammableObjects: all objects while it is set, none once
        // it is cleared.
        Assert.Equal(plan.Objects, plan.ObjectsToWrite);
        plan.WriteProgrammableObjects = false;
        Assert.Empty(plan.ObjectsToWrite);
    }

    [Fact]
    public void Csv_run_writes_the_rows_the_table_reader_reads()
    {
        var (db, plan, _) = Plan();
        using var _ = db;
        var folder = TestData.NewFolder();
        List<TableRecoveryResult> results;
        using (var sink = new CsvSink(folder))
            results = new RecoveryRunner(db).Run(plan, [sink]);

        foreach (var item in plan.Tables)
        {
            var rows = new TableReader(db).ReadRows(item.AllocationUnits[0], item.Columns, new TableReadStats()).ToList();
            // Cells that are not Ok are written empty; each line ends with confidence and source.
            var expected = rows.Select(r => string.Join(",", r.Values
                .Select((v, i) => r.States[i] == ValueState.Ok ? CsvText.Cell(SqlText.Display(v)) : "")
                .Append(r.Confidence.ToString()).Append(r.Where.ToString())));
            var lines = File.ReadAllLines(Path.Combine(folder, $"dbo.{item.Definition.Name}.csv"));
            Assert.Equal(string.Join(",", item.Columns.Select(c => c.Name)) + ",_Confidence,_Source", lines[0]);
            Assert.Equal(expected, lines.Skip(1));

            var result = results.Single(r => r.Table == item.Name);
            Assert.Equal(rows.Count, result.RowsRecovered);
            Assert.Equal(TableOutcome.Recovered, result.Outcome);
        }
        // One CSV per table and nothing else.
        Assert.Equal(2, Directory.GetFiles(folder).Length);
        Assert.Equal(4, results.Single(r => r.Table == "[dbo].[Employee]").RowsRecovered);
        // A cell with a comma or quote is wrapped in quotes and its inner quotes doubled.
        Assert.Equal("\"a,\"\"b\"\"\"", CsvText.Cell("a,\"b\""));
    }

    [Fact]
    public void Script_json_and_html_sinks_write_their_files()
    {
        var (db, plan, _) = Plan();
        using var _ = db;
        var folder = TestData.NewFolder();
        string script = Path.Combine(folder, "crud.sql"), html = Path.Combine(folder, "crud.html"), json = Path.Combine(folder, "json");
        List<TableRecoveryResult> results;
        using (var sql = new SqlScriptSink(script, ScriptMode.SchemaAndData, "crud_Recovered"))
        using (var js = new JsonSink(json))
        using (var page = new HtmlSink(html))
            results = new RecoveryRunner(db).Run(plan, [sql, js, page]);
        var employees = results.Single(r => r.Table == "[dbo].[Employee]").RowsRecovered;

        var text = File.ReadAllText(script);
        Assert.Contains("CREATE DATABASE [crud_Recovered];", text);
        Assert.Contains("IF OBJECT_ID(N'[dbo].[Employee]', N'U') IS NULL", text);
        Assert.Contains("SET IDENTITY_INSERT [dbo].[Employee] ON;", text);
        // One INSERT line per recovered Employee row.
        Assert.Equal(employees, text.Split('\n').Count(l => l.StartsWith("INSERT INTO [dbo].[Employee] ")));
        Assert.Contains("INSERT INTO [dbo].[tblDept] ([Id], [DeptName], [DeptDesc]) VALUES (", text);
        Assert.Contains("CREATE PROCEDURE", text, StringComparison.OrdinalIgnoreCase);

        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(json, "dbo.Employee.json")));
        Assert.Equal(employees, doc.RootElement.GetArrayLength());
        Assert.Contains(doc.RootElement.EnumerateArray(), e => e.GetProperty("Emp_Name").GetString() == "Chandradev" && e.GetProperty("Emp_Id").GetInt64() == 6);

        var page1 = File.ReadAllText(html);
        Assert.Contains("<td>[dbo].[tblDept]</td>", page1);
        // Each row opens with its confidence and source cells, under the _conf and _src headings.
        Assert.Matches("<tr><td class='c3'>Confirmed</td><td>[^<]+</td><td>6</td><td>Chandradev</td>", page1);
    }

    [Fact]
    public void Table_types_and_standalone_functions_are_planned_as_their_own_objects()
    {
        var catalog = new DatabaseCatalog();
        var type = new SqlTable { ObjectId = 5, Schema = "dbo", Name = "IdList", Columns = [new SqlColumn { ColumnId = 1, Name = "Id", TypeId = SqlTypeId.Int }] };
        type.Indexes.Add(new SqlIndex(5, 2, "IX_Id", 2, false, false, false, [(1, false, false)]));
        catalog.TableTypes.Add(type);
        catalog.Modules.Add(new SqlModule(7, "dbo", "Twice", "FN", 0, "CREATE FUNCTION dbo.Twice(@x int) RETURNS int AS BEGIN RETURN 2 * @x END"));
        var notes = new List<string>();
        // No tables are passed, so the planner has only the table type and the function; an empty
        // note list means nothing was skipped.
        var planned = ObjectPlanner.Plan(catalog, new Dictionary<int, SqlTable>(), notes, "test");

        // The table type comes first, with its index written inside the definition.
        Assert.Equal("CREATE TYPE [dbo].[IdList] AS TABLE (    [Id] int NOT NULL,     INDEX [IX_Id] ([Id]));", planned[0].Statement);
        Assert.Equal("[dbo].[Twice]", planned[1].Name);
        Assert.Empty(notes);
    }

    [Fact]
    public void Date_literals_keep_the_gregorian_year_whatever_the_culture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // th-TH formats years in the Thai Buddhist calendar, where 2024 is 2567, so the literal
        // must not use the current culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        // The culture is process state and is put back whatever the assert does.
        try { Assert.Equal("'2024-05-01'", SqlText.Literal(new DateTime(2024, 5, 1), SqlTypeId.Date)); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void A_mapping_puts_the_reference_definition_in_place_of_the_damaged_table()
    {
        var (db, plan, analysis) = Plan();
        using var _ = db;
        var employee = analysis.Catalog!.UserTables.Single(t => t.Name == "Employee");
        var mapping = new TableMapping
        {
            DamagedName = employee.FullName, DamagedTable = employee, ReferenceTable = employee,
            DamagedAllocationUnitId = plan.Tables.Single(t => t.Definition.Name == "Employee").AllocationUnits[0],
            Evidence = "same file",
        };
        // The reference name "crud.mdf" shows in DefinitionSource.
        var mapped = RecoveryPlan.Build(analysis, [mapping], "crud.mdf");
        var item = Assert.Single(mapped.Tables, t => t.Definition.Name == "Employee");
        Assert.Equal("reference crud.mdf", item.DefinitionSource);
        // The mapped table replaces Employee instead of adding a third table.
        Assert.Equal(2, mapped.Tables.Count);

        // With no sinks the run still reads and counts the rows.
        var rows = new RecoveryRunner(db).Run(mapped, []);
        Assert.Equal(4, rows.Single(r => r.Table == item.Name).RowsRecovered);
    }

    [Fact]
    public void Output_folder_inside_the_evidence_folder_is_refused()
    {
        var evidence = TestData.Copy("crud.mdf");
        var evidenceFolder = Path.GetDirectoryName(evidence)!;
        // The evidence folder itself and any folder under it are refused with a non-null message;
        // an unrelated folder gives null.
        Assert.NotNull(PathSafety.ValidateOutputFolder(evidenceFolder, [evidence]));
        Assert.NotNull(PathSafety.ValidateOutputFolder(Path.Combine(evidenceFolder, "out"), [evidence]));
        Assert.Null(PathSafety.ValidateOutputFolder(TestData.NewFolder(), [evidence]));
        // A name cannot lead out of its folder.
        Assert.Equal(evidenceFolder, Path.GetDirectoryName(PathSafety.SafeCombine(evidenceFolder, "../x/..")));
    }
}
