using LorreVex.Engine;
using LorreVex.Engine.Catalog;
using Xunit;
using static Localization.TextTable;

namespace LorreVex.Tests;

/// <summary>
/// Run swaps Console.Out, which is process-wide, so tests in this collection must not run in
/// parallel or they would capture each other's output.
/// </summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection;

/// <summary>Each command of the command-line program, through Program.Main; its words come from its own table.</summary>
[Collection("Console")]
public class CliTests
{
    private static (int Code, string Out) Run(params string[] args)
    {
        // Restored in the finally block even if Main throws, so later tests write to the real
        // console.
        var saved = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { return (Cli.Program.Main(args), output.ToString()); }
        finally { Console.SetOut(saved); }
    }

    [Fact]
    public void Unknown_word_or_too_few_arguments_print_usage_and_exit_2()
    {
        var (code, text) = Run();
        Assert.Equal(2, code);
        Assert.Contains(Text75(), text);
        Assert.Equal(2, Run("no-such-command", TestData.File("crud.mdf")).Code);
    }

    [Fact]
    public void Report_names_file_version_database_components_and_findings()
    {
        // The command word comes from the text table, so these tests follow the table's wording.
        var (code, text) = Run(Text11(), TestData.File("crud.mdf"));
        Assert.Equal(0, code);
        Assert.Contains(Text87() + "crud.mdf", text);
        Assert.Contains("SQL Server 2012 (database version 706)", text);
        Assert.Contains(Text97() + @"F:\MVC LEARNNG", text);
        Assert.Contains(Text98() + "2", text);
        Assert.Contains("[dbo].[Employee]", text);
        Assert.Contains(Text112(), text);
    }

    [Fact]
    public void Report_against_a_reference_maps_the_lost_tables()
    {
        string damaged = AnalysisTests.LostDefinitionsCopy();
        var (code, text) = Run(Text11(), damaged, Text78(), TestData.File("crud.mdf"));
        Assert.Equal(0, code);
        Assert.Contains(Text113(), text);
        Assert.Contains(Text118() + "[dbo].[Employee]", text);
        Assert.Contains(Text118() + "[dbo].[tblDept]", text);
    }

    [Fact]
    public void Export_writes_a_csv_per_table()
    {
        string output = Path.Combine(TestData.NewFolder(), "out");
        var (code, _) = Run(Text74(), TestData.File("crud.mdf"), Text79(), output);
        Assert.Equal(0, code);
        string employees = File.ReadAllText(Directory.GetFiles(output, "*Employee*.csv").Single());
        Assert.Contains("Chandradev", employees);
        Assert.Contains("Computer Science", File.ReadAllText(Directory.GetFiles(output, "*tblDept*.csv").Single()));
    }

    [Fact]
    public void Export_with_the_deleted_rows_switches_adds_recovered_deleted_rows()
    {
        // Two separate new folders, each with its own "out" subfolder.
        string plain = Path.Combine(TestData.NewFolder(), "out"), withDeleted = Path.Combine(TestData.NewFolder(), "out");
        Assert.Equal(0, Run(Text74(), TestData.File("crud.mdf"), Text79(), plain).Code);
        // The environment is process-wide, so the finally block clears both variables even when
        // the run fails.
        Environment.SetEnvironmentVariable(Text9(), Text10());
        Environment.SetEnvironmentVariable(Text186(), Text10());
        try { Assert.Equal(0, Run(Text74(), TestData.File("crud.mdf"), Text79(), withDeleted).Code); }
        finally
        {
            Environment.SetEnvironmentVariable(Text9(), null);
            Environment.SetEnvironmentVariable(Text186(), null);
        }
        int Lines(string folder) => Directory.GetFiles(folder, "*.csv").Sum(f => File.ReadAllLines(f).Length);
        // More CSV lines with the switches set means recovered deleted rows were added.
        Assert.True(Lines(withDeleted) > Lines(plain));
    }

    [Fact]
    public void Export_dry_run_stops_after_the_plan_and_bad_outputs_are_refused()
    {
        var (code, text) = Run(Text74(), TestData.File("crud.mdf"), Text79(), Text154());
        Assert.Equal(0, code);
        Assert.Contains(Text123() + "2", text);
        // This text must be absent, showing the run stopped at the plan.
        Assert.DoesNotContain(Text163(), text);

        (code, text) = Run(Text74(), TestData.File("crud.mdf"));
        // Without an output argument the program exits with 2 and prints this text.
        Assert.Equal((2, true), (code, text.Contains(Text153())));

        string evidence = TestData.Copy("crud.mdf");
        (code, _) = Run(Text74(), evidence, Text79(), Path.Combine(Path.GetDirectoryName(evidence)!, "out"));
        Assert.Equal(2, code);
    }

    [Fact]
    public void Table_list_and_allocation_unit_owners()
    {
        var (code, text) = Run(Text41(), TestData.File("crud.mdf"));
        Assert.Equal(0, code);
        Assert.Contains("[dbo].[Employee]", text);
        Assert.Contains("[dbo].[tblDept]", text);

        long unit;
        using (var db = SqlDatabase.Open([TestData.File("crud.mdf")]))
        {
            db.Scan();
            unit = CatalogReader.Read(db).UserTables.Single(t => t.Name == "Employee").DataRowset!.Unit(AllocationUnitType.InRowData)!.Id;
        }
        (code, text) = Run(Text43(), TestData.File("crud.mdf"), unit.ToString());
        Assert.Equal(0, code);
        Assert.Contains(Text44() + unit + Text28() + "2" + Text45() + "[dbo].[Employee]", text);
    }

    [Theory]
    [InlineData("plain.bak", "[dbo].[Employee]", "[dbo].[__RefactorLog]")]
    [InlineData("compressed-ff.bak", "[dbo].[Student]", "[dbo].[Stage]")]
    public void Backup_converts_to_a_data_file_the_report_reads(string backup, string table, string other)
    {
        string mdf = Path.Combine(TestData.NewFolder(), "converted.mdf");
        // The converted file must then be readable by the report command.
        Assert.Equal(0, Run(Text60(), TestData.File(backup), mdf).Code);
        var (code, text) = Run(Text11(), mdf);
        Assert.Equal(0, code);
        Assert.Contains(table, text);
        Assert.Contains(other, text);
    }

    [Fact]
    public void Converting_a_data_file_is_refused()
    {
        string mdf = Path.Combine(TestData.NewFolder(), "x.mdf");
        var (code, text) = Run(Text60(), TestData.File("crud.mdf"), mdf);
        // Exit code 1, the refusal text, and no output file left behind.
        Assert.Equal((1, true, false), (code, text.Contains(Text61()), File.Exists(mdf)));
    }

    [Fact]
    public void Compressed_backup_survey_and_dump()
    {
        var (code, text) = Run(Text51(), TestData.File("compressed-ff.bak"), "1");
        Assert.Equal(0, code);
        // The figure is checked at the start of the second output line, after the heading.
        Assert.StartsWith("63" + Text52(), text.Split('\n')[1]);

        string dump = Path.Combine(TestData.NewFolder(), "chunks.bin");
        (code, text) = Run(Text47(), TestData.File("compressed-ff.bak"), "0x0", "4194304", dump);
        Assert.Equal(0, code);
        Assert.StartsWith("63" + Text49(), text.Split('\n')[1]);
        // The byte count printed between the two texts, formatted with N0 in the current culture,
        // must equal the dump file's size.
        Assert.Equal(new FileInfo(dump).Length.ToString("N0"), text.Split(Text49())[1].Split(Text50())[0]);
    }
}
