#pragma warning disable CA1416
using LorreVex.Core;
using LorreVex.Engine;
using LorreVex.Engine.Metadata;
using LorreVex.Engine.Pages;
using LorreVex.Repair;
using LorreVex.Validation;
using Xunit;

namespace LorreVex.Tests;

/// <summary>Header reconstruction and page patches on a working copy, never on the evidence.</summary>
public class RepairTests
{
    private static byte[] ReadPage(string file, long page)
    {
        var buffer = new byte[Page.Size];
        using var fs = File.OpenRead(file);
        fs.Position = page * Page.Size;
        fs.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>A copy of crud.mdf (the evidence) with the header of one page zeroed.</summary>
    private static string EvidenceWithZeroedHeader(long page)
    {
        string copy = TestData.Copy("crud.mdf");
        using var fs = File.OpenWrite(copy);
        fs.Position = page * Page.Size;
        // The first 96 bytes of a page are its header.
        fs.Write(new byte[96]);
        return copy;
    }

    [Fact]
    public void Boot_page_rebuilt_from_the_other_pages_reads_good_on_the_working_copy()
    {
        using var intact = SqlDatabase.Open([TestData.File("crud.mdf")]);
        intact.Scan();
        string evidence = EvidenceWithZeroedHeader(BootPage.PageNumber);
        // Hashed before any repair, so the end of the test can show the evidence was never
        // written.
        string hash = FileHashing.Sha256(evidence);

        PageReconstruction proposal;
        using (var damaged = SqlDatabase.Open([evidence]))
        {
            damaged.Scan();
            Assert.NotEqual(PageState.Valid, damaged.FileById(1)!.StateOf(BootPage.PageNumber));
            // The template comes from another database of the same version; the fields that tie
            // the page to this database come from the damaged file's other pages.
            proposal = HeaderReconstructor.ProposeBootPage(damaged, ReadPage(TestData.File("procs.mdf"), BootPage.PageNumber), "crud");
        }
        Assert.True(proposal.CanApply);
        // The proposed sys_idx_start must equal the intact file's value, though the template came
        // from procs.mdf.
        Assert.Equal(intact.Boot!.FirstSysIndexes.ToString(), proposal.Fields.Single(f => f.Field == "sys_idx_start").Proposed);

        var wc = WorkingCopy.Create([evidence], Path.Combine(TestData.NewFolder(), "work"));
        // The patch goes only to the working copy's file.
        wc.WritePage(wc.Files[0], proposal.PageNumber, proposal.ProposedPage, proposal.Title);

        using (var repaired = SqlDatabase.Open(wc.Files))
        {
            repaired.Scan();
            Assert.Equal(PageState.Valid, repaired.FileById(1)!.StateOf(BootPage.PageNumber));
            Assert.Equal("crud", repaired.Boot!.DatabaseName);
            Assert.Equal(intact.Boot.FirstSysIndexes, repaired.Boot.FirstSysIndexes);
            // The checkpoint lies past the LSN of every other page of the file.
            byte[] all = File.ReadAllBytes(TestData.File("crud.mdf"));
            // LSNs are read at offset 40 of each page. The boot page itself is skipped.
            Assert.All(Enumerable.Range(0, all.Length / Page.Size).Where(n => n != BootPage.PageNumber),
                n => Assert.True(repaired.Boot.CheckpointLsn.CompareTo(Lsn.Read(all, n * Page.Size + 40)) > 0));
        }
        Assert.Equal(hash, FileHashing.Sha256(evidence));
        // The evidence still has its zeroed header after the repair.
        Assert.Equal(new byte[96], ReadPage(evidence, BootPage.PageNumber)[..96]);
    }

    [Fact]
    public void Boot_page_without_a_catalog_head_page_has_no_sys_idx_start()
    {
        using var intact = SqlDatabase.Open([TestData.File("crud.mdf")]);
        intact.Scan();
        string evidence = EvidenceWithZeroedHeader(BootPage.PageNumber);
        using (var fs = File.OpenWrite(evidence))
        {
            // The catalog head page's header is zeroed too, so the reconstructor has no page left
            // to point sys_idx_start at.
            fs.Position = intact.Boot!.FirstSysIndexes!.Value.Page * Page.Size;
            fs.Write(new byte[96]);
        }
        using var damaged = SqlDatabase.Open([evidence]);
        damaged.Scan();
        var proposal = HeaderReconstructor.ProposeBootPage(damaged, ReadPage(TestData.File("procs.mdf"), BootPage.PageNumber), "crud");
        Assert.Single(proposal.Warnings, w => w.Contains("sys_idx_start"));
        // With no head page, the proposal leaves these six bytes zero rather than guessing a
        // value.
        Assert.Equal(new byte[6], proposal.ProposedPage[612..618]);
    }

    [Fact]
    public void Working_copy_refuses_the_evidence_and_undoes_a_patch()
    {
        string evidence = TestData.Copy("crud.mdf");
        var wc = WorkingCopy.Create([evidence], Path.Combine(TestData.NewFolder(), "work"));
        var zeros = new byte[Page.Size];
        // Writing to an evidence path throws, even for a file the working copy was made from.
        Assert.Throws<InvalidOperationException>(() => wc.WritePage(evidence, 20, zeros, "test"));

        byte[] before = ReadPage(wc.Files[0], 20);
        var patch = wc.WritePage(wc.Files[0], 20, zeros, "test");
        Assert.Equal(zeros, ReadPage(wc.Files[0], 20));
        wc.Undo(patch);
        Assert.Equal(before, ReadPage(wc.Files[0], 20));
        Assert.Empty(wc.Patches);
        // The evidence copy still matches the untouched fixture byte for byte.
        Assert.Equal(FileHashing.Sha256(TestData.File("crud.mdf")), FileHashing.Sha256(evidence));
    }

    [Fact]
    public void Dbcc_messages_name_the_damaged_secondary_indexes()
    {
        string[] checkdb =
        [
            "Msg 2511, Level 16, State 2, Line 1 Table error: Object ID 565577053, index ID 2, partition ID 72057594039238656, alloc unit ID 72057594043957248 (type In-row data). Keys out of order on page (1:280), slots 3 and 4.",
            "Msg 8928, Level 16, State 1, Line 1 Object ID 245575913, index ID 0, partition ID 72057594038845440, alloc unit ID 72057594039894016 (type In-row data): Page (1:94) could not be processed.",
        ];
        // Only the index-2 message is named; the 8928 message is about index ID 0, which is not a
        // secondary index.
        Assert.Equal([(565577053, 2)], DbccRepair.DamagedIndexes(checkdb));
        // A destructive repair without the acknowledgement stops before any server is reached.
        Assert.Throws<InvalidOperationException>(() => DbccRepair.Repair(new SqlServerTarget { Instance = "none" }, null!, "x", RepairLevel.Advanced, false));
    }
}
