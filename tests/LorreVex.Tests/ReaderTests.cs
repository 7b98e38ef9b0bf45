using LorreVex.Engine;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Pages;
using LorreVex.Engine.Records;
using LorreVex.Storage;
using Xunit;

namespace LorreVex.Tests;

/// <summary>Opening data files and backups and reading their pages, catalog and rows.</summary>
public class ReaderTests
{
    private static (SqlDatabase Db, DatabaseCatalog Catalog) Open(string path)
    {
        var db = SqlDatabase.Open([path]);
        db.Scan();
        return (db, CatalogReader.Read(db));
    }

    private static List<RecoveredRow> Rows(SqlDatabase db, SqlTable t) =>
        new TableReader(db).ReadRows(t, t.Rowsets[0], new TableReadStats()).ToList();

    [Fact]
    public void DataFile_catalog_and_rows_are_read()
    {
        var (db, catalog) = Open(TestData.File("crud.mdf"));
        using var _ = db;
        Assert.Equal(706, db.Boot!.DbVersion);
        Assert.True(db.Files[0].MaxPageLsn.Value > 0);

        var employee = catalog.UserTables.Single(t => t.FullName == "[dbo].[Employee]");
        var dept = catalog.UserTables.Single(t => t.FullName == "[dbo].[tblDept]");
        Assert.Equal(["Emp_Id", "Emp_Name", "Emp_City", "Emp_Age"], employee.Columns.Select(c => c.Name));
        Assert.Equal(["Id", "DeptName", "DeptDesc"], dept.Columns.Select(c => c.Name));
        Assert.Equal(SqlTypeId.VarChar, employee.Columns[1].TypeId);
        // For VarChar, a MaxLength of -1 is varchar(max).
        Assert.Equal(-1, employee.Columns[1].MaxLength);

        var people = Rows(db, employee);
        Assert.Contains(people, r => (int)r.Values[0]! == 6 && (string)r.Values[1]! == "Chandradev" && (string)r.Values[2]! == "Bangalore");
        Assert.All(people, r => Assert.Equal(Core.Confidence.Confirmed, r.Confidence));
        var depts = Rows(db, dept);
        Assert.Contains(depts, r => (string)r.Values[1]! == "CS" && (string)r.Values[2]! == "Computer Science");
    }

    [Theory]
    [InlineData("plain.bak", typeof(BackupPageSource))]
    [InlineData("compressed-ff.bak", typeof(CompressedBackupPageSource))]
    public void Backups_open_as_backup_page_sources(string name, Type expected)
    {
        using var source = PageSources.Open(TestData.File(name));
        Assert.IsType(expected, source);
        var page = new byte[Page.Size];
        int found = 0;
        for (long p = 0; p < source.PageCount; p++)
            if (source.TryReadPage(p, page) && page[0] == 1 && PageHeader.Parse(page).PageNumber == p)
                found++;
        Assert.True(found > 100, $"{found} pages found");
    }

    [Fact]
    public void Backup_read_that_fails_mid_batch_leaves_the_later_pages_in_place()
    {
        string backup = TestData.Copy("plain.bak");
        byte[] whole = File.ReadAllBytes(backup);
        using var source = PageSources.Open(backup);
        // FileShare.ReadWrite is needed because the open source still holds the backup. The cut
        // makes the first batch read short.
        using (var cut = new FileStream(backup, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) cut.SetLength(1_000_000);
        string mdf = Path.Combine(TestData.NewFolder(), "converted.mdf");
        // The first batch reads short; the backup is whole again before the second.
        BackupConverter.WriteDataFile(source, mdf, _ => File.WriteAllBytes(backup, whole));
        var page = new byte[Page.Size];
        // The converted file is read at page 300's offset. Its header must name page 300, so the
        // later pages were written in place after the failed read.
        using (var output = File.OpenRead(mdf)) { output.Position = 300L * Page.Size; output.ReadExactly(page); }
        Assert.Equal(300, PageHeader.Parse(page)!.PageNumber);
    }

    [Fact]
    public void Damaged_pages_are_not_read_as_good()
    {
        var (db, catalog) = Open(TestData.File("crud.mdf"));
        PageId flipped, overwritten;
        // Pages are located on the intact file and the database closed before a copy is damaged;
        // the fixture itself is never written.
        using (db)
        {
            flipped = db.PagesOf(catalog.UserTables.Single(t => t.Name == "Employee").Rowsets[0].Unit(AllocationUnitType.InRow)!.Id)
                .First(p => db.Files[0].Types[p.Page] == (byte)PageType.Data);
            overwritten = db.PagesOf(catalog.UserTables.Single(t => t.Name == "tblDept").Rowsets[0].Unit(AllocationUnitType.InRow)!.Id)
                .First(p => db.Files[0].Types[p.Page] == (byte)PageType.Data);
        }

        string copy = TestData.Copy("crud.mdf");
        using (var fs = File.Open(copy, FileMode.Open))
        {
            // Offset 300 lies past the 96-byte page header, so the header still parses and only
            // the checksum can catch the change.
            fs.Position = flipped.Page * Page.Size + 300;
            int b = fs.ReadByte();
            fs.Position--;
            // XOR with a non-zero value always changes the byte.
            fs.WriteByte((byte)(b ^ 0x5A));
            var noise = new byte[Page.Size];
            // A fixed seed gives the same noise every run.
            new Random(7).NextBytes(noise);
            fs.Position = overwritten.Page * Page.Size;
            fs.Write(noise);
        }

        using var damaged = SqlDatabase.Open([copy]);
        damaged.Scan();
        Assert.Equal(PageState.ChecksumError, damaged.Files[0].StateOf(flipped.Page));
        // Random noise can fail in more than one way, so only "not valid" is asserted.
        Assert.NotEqual(PageState.Valid, damaged.Files[0].StateOf(overwritten.Page));
        // Damage to other pages must not spill onto the boot page.
        Assert.Equal(PageState.Valid, damaged.Files[0].StateOf(BootPageNumber));
    }

    private const long BootPageNumber = 9;

    /// <summary>
    /// First byte is the sign, 0 for negative. The rest is a little-endian magnitude: 0x3039 =
    /// 12345, and scale 2 gives -123.45.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0, 0x39, 0x30, 0, 0 }, 2, "-123.45")]
    [InlineData(new byte[] { 1, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, 0,
        "340282366920938463463374607431768211455")]
    public void Stored_decimals_decode_with_sign_and_scale(byte[] stored, byte scale, string expected) =>
        Assert.Equal(expected, Convert.ToString(ValueDecoder.DecimalOf(stored, scale), System.Globalization.CultureInfo.InvariantCulture));
}
