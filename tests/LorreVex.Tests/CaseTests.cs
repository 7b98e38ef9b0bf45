using System.Security.Cryptography;
using LorreVex.Core;
using Xunit;

namespace LorreVex.Tests;

/// <summary>Case folders with their evidence log and checkpoints, and the job runner.</summary>
public class CaseTests
{
    [Fact]
    public void Case_takes_in_evidence_reopens_and_its_log_shows_tampering()
    {
        string root = TestData.NewFolder(), source = TestData.File("crud.mdf");
        var info = new CaseInfo { CustomerName = "Contoso" };
        var folder = CaseFolder.Create(root, info);
        // copyIntoCase is true, so CasePath is set and the copy can be compared byte for byte.
        var added = folder.AddEvidence(source, reference: false, copyIntoCase: true, null, CancellationToken.None);
        // The tuple is serialised by field, which is why the checkpoint file holds "Item1": 16.
        LorreVex.Core.CheckpointStore.Save(folder, "analysis", "1 run",
            new Dictionary<string, object?> { ["runs"] = new List<(long Start, long Length)> { (16, 2) } });

        Assert.StartsWith("CASE-", info.CaseId);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source))), added.Sha256);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(added.CasePath!));
        Assert.Contains("\"Item1\": 16", File.ReadAllText(Path.Combine(folder.Root, "Checkpoints", "analysis.json")));

        var reopened = CaseFolder.Open(folder.Root);
        Assert.Equal("Contoso", reopened.Info.CustomerName);
        Assert.Equal(added.CasePath, reopened.Info.OriginalFiles.Single().CasePath);
        // The log holds the two entries written by the steps above.
        Assert.Equal(2, reopened.Log.Entries.Count);
        Assert.Equal(info.CaseId, CaseFolder.List(root).Single().Info.CaseId);

        string log = Path.Combine(reopened.Logs, "evidence.jsonl");
        // Appending an entry keeps the log verifiable; Verify returns null while the chain is
        // intact and a description otherwise.
        reopened.Log.Info("Case", "reopened");
        Assert.Null(EvidenceLog.Verify(log));
        // The replacement has the same length, so only the content changes and the chain must
        // detect it.
        File.WriteAllText(log, File.ReadAllText(log).Replace(added.Sha256, new string('0', 64)));
        Assert.NotNull(EvidenceLog.Verify(log));
    }

    [Fact]
    public async Task Job_ends_cancelled_or_failed_with_the_error_and_never_throws()
    {
        var jobs = new JobManager();
        var waiting = jobs.Create("Wait", "", "");
        var run = jobs.RunAsync(waiting, (j, token) =>
        {
            j.Status = JobStatus.Running;
            // Blocks until cancellation, which then surfaces as OperationCanceledException and
            // ends the job as Cancelled.
            token.WaitHandle.WaitOne();
            token.ThrowIfCancellationRequested();
            return JobStatus.Succeeded;
        });
        waiting.Cancel();
        Assert.Equal(JobStatus.Cancelled, await run);

        var failing = jobs.Create("Fail", "", "");
        // The exception does not escape: RunAsync returns Failed and keeps the exception's message
        // on the job.
        Assert.Equal(JobStatus.Failed, await jobs.RunAsync(failing, (_, _) => throw new IOException("disk gone")));
        Assert.Equal("disk gone", failing.Message);
        Assert.True(JobStatusText.IsFinished(failing.Status));
        // Jobs are listed in the order they were created.
        Assert.Equal([waiting, failing], jobs.Jobs);
    }
}
