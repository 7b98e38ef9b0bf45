using LorreVex.Engine;
using LorreVex.Engine.Analysis;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Pages;
using LorreVex.Engine.Reference;
using Xunit;

namespace LorreVex.Tests;

/// <summary>Analysing a database, and comparing and mapping it against a reference copy.</summary>
public class AnalysisTests
{
    /// <summary>
    /// Catalog object ids of dbo.Employee and dbo.tblDept in crud.mdf; the tests index the catalog
    /// by them.
    /// </summary>
    private const int EmployeeId = 245575913, DeptId = 565577053;

    /// <summary>A copy of crud.mdf with the chosen pages overwritten by <paramref name="fill"/>.</summary>
    private static string DamagedCopy(Func<SqlDatabase, DatabaseCatalog, IEnumerable<PageId>> pick, Action<byte[]> fill)
    {
        string copy = TestData.Copy("crud.mdf");
        List<PageId> pages;
        // The database is closed when this block ends, before the same file is opened for writing.
        using (var db = SqlDatabase.Open([copy]))
        {
            db.Scan();
            pages = pick(db, CatalogReader.Read(db)).ToList();
        }
        // Keeps a pick that finds no pages from letting a test pass on an undamaged copy.
        Assert.NotEmpty(pages);
        using var file = File.OpenWrite(copy);
        foreach (PageId p in pages)
        {
            // A fresh zeroed buffer for each page, so a fill that does nothing leaves the page all
            // zeros.
            byte[] page = new byte[Page.Size];
            fill(page);
            // Only the page number sets the offset, so page 5 is written at 5 × Page.Size in this
            // one file.
            file.Position = p.Page * Page.Size;
            file.Write(page);
        }
        return copy;
    }

    /// <summary>The data pages of dbo.Employee.</summary>
    private static IEnumerable<PageId> EmployeeData(SqlDatabase db, DatabaseCatalog catalog) =>
        db.PagesOf(catalog.Tables[EmployeeId].DataRowset!.Unit(AllocationUnitType.InRow)!.Id)
            .Where(p => db.Files[0].Types[p.Page] == (byte)PageType.Data);

    private static DamageMapEntry Table(AnalysisResult a, string name) => a.Tables.Single(t => t.Component == name);

    [Fact]
    public void Healthy_file_analysed_alone()
    {
        using var db = SqlDatabase.Open([TestData.File("crud.mdf")]);
        var analysis = DatabaseAnalyzer.Analyze(db);

        Assert.All(analysis.DamageMap, e => Assert.Equal(ComponentStatus.Healthy, e.Status));
        Assert.Equal(["[dbo].[Employee]", "[dbo].[tblDept]"], analysis.Tables.Select(t => t.Component));
        Assert.Equal(4, Table(analysis, "[dbo].[Employee]").CatalogRows);
        Assert.True(Table(analysis, "[dbo].[tblDept]").CatalogRows >= 5);
        Assert.Contains("706", analysis.VersionText);
        // The counts per state, added up, cover every page of the file once.
        Assert.Equal(392, analysis.Files.Single().PageStates.Values.Sum());
        Assert.False(analysis.Encryption.IndicatorsFound);
    }

    [Fact]
    public void Zeroed_data_pages_show_the_table_damaged()
    {
        string copy = DamagedCopy(EmployeeData, _ => { });
        using var db = SqlDatabase.Open([copy]);
        var analysis = DatabaseAnalyzer.Analyze(db);

        var employee = Table(analysis, "[dbo].[Employee]");
        Assert.Equal(ComponentStatus.Damaged, employee.Status);
        Assert.True(employee.DamagedPages > 0);
        Assert.Equal(ComponentStatus.Healthy, Table(analysis, "[dbo].[tblDept]").Status);
        Assert.Contains(analysis.Findings.Items, f => f.Component == "[dbo].[Employee]" && f.Severity == Core.Severity.Error);
    }

    [Fact]
    public void Random_data_pages_read_as_encrypted()
    {
        // The seed is fixed, so every page gets the same bytes and every run the same result.
        string copy = DamagedCopy(EmployeeData, page => new Random(7).NextBytes(page));
        using var db = SqlDatabase.Open([copy]);
        var analysis = DatabaseAnalyzer.Analyze(db);

        Assert.Equal(ComponentStatus.EncryptedUnreadable, Table(analysis, "[dbo].[Employee]").Status);
        Assert.True(analysis.Encryption.IndicatorsFound);
        Assert.Equal("may be encrypted", analysis.Encryption.Verdict);
    }

    [Fact]
    public void Same_copy_as_reference_maps_by_name()
    {
        using var db = SqlDatabase.Open([TestData.File("crud.mdf")]);
        var analysis = DatabaseAnalyzer.Analyze(db);

        // A catalog compared with itself: both tables come out the same.
        Assert.Equal(2, ReferenceEngine.Compare(analysis.Catalog, analysis.Catalog!, analysis).Count(CompareStatus.Same));
        Assert.All(ReferenceEngine.Map(db, analysis, analysis.Catalog!), m => Assert.Equal(MappingConfidence.Certain, m.Confidence));
    }

    /// <summary>A copy of crud.mdf whose sysschobjs and syscolpars pages are zeroed.</summary>
    internal static string LostDefinitionsCopy() => DamagedCopy((db, _) => db.AllocationUnits
        .Where(a => a < 1L << 56 && ((a >> 16) & 0xFFFFFFFF) is SystemObjectIds.SysSchObjs or SystemObjectIds.SysColPars)
        .SelectMany(db.PagesOf), _ => { });

    [Fact]
    public void Lost_table_definitions_map_back_to_the_reference()
    {
        string copy = LostDefinitionsCopy();
        using var db = SqlDatabase.Open([copy]);
        var analysis = DatabaseAnalyzer.Analyze(db);
        using var reference = SqlDatabase.Open([TestData.File("crud.mdf")]);
        reference.Scan();
        var referenceCatalog = CatalogReader.Read(reference);

        // With the definition pages zeroed, no table can be named from the damaged file alone.
        Assert.Empty(analysis.Tables);
        Assert.Equal(2, ReferenceEngine.Compare(analysis.Catalog, referenceCatalog, analysis).Count(CompareStatus.MissingInDamaged));
        var mapped = ReferenceEngine.Map(db, analysis, referenceCatalog).Where(m => m.ReferenceTable is not null).ToList();
        Assert.Equal(["[dbo].[Employee]", "[dbo].[tblDept]"], mapped.Select(m => m.ReferenceTable!.FullName).Order());
        // Nothing on the damaged side defines these tables, so only the reference side is filled
        // and confidence is High rather than Certain.
        Assert.All(mapped, m => Assert.Null(m.DamagedTable));
        Assert.All(mapped, m => Assert.Equal(MappingConfidence.High, m.Confidence));

        // The reference path links such rowsets as tables of their own, columns taken from the rowset.
        var catalog = CatalogReader.Read(db);
        // Rowsets without a definition become tables under their own object ids, with columns read
        // from the rowset.
        CatalogRepair.LinkOrphanRowsets(db, catalog);
        Assert.Equal(4, catalog.Tables[EmployeeId].Columns.Count);
        Assert.Equal(3, catalog.Tables[DeptId].Columns.Count);
    }
}
