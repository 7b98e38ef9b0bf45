using System.Collections.ObjectModel;

namespace LorreVex.Core;

/// <summary>Creates the jobs the program runs and runs each one off the calling thread.</summary>
public sealed class JobManager
{
    /// <summary>Every job created, oldest first.</summary>
    public ObservableCollection<RecoveryJob> Jobs { get; } = new();

    /// <summary>Makes a queued job and lists it (on the calling thread).</summary>
    public RecoveryJob Create(string operation, string source, string reference)
    {
        var job = new RecoveryJob(operation, source, reference);
        Jobs.Add(job);
        return job;
    }

    /// <summary>
    /// Runs <paramref name="work"/> on the thread pool and sets the job's final status from what it
    /// returns. Cancellation ends it as Cancelled and any other exception as Failed with the
    /// exception's message (the whole exception in Detail); neither is rethrown.
    /// </summary>
    public Task<JobStatus> RunAsync(RecoveryJob job, Func<RecoveryJob, CancellationToken, JobStatus> work) =>
        Task.Run(() =>
        {
            job.Start();
            JobStatus result;
            try
            {
                job.Token.ThrowIfCancellationRequested();
                result = work(job, job.Token);
                if (result is JobStatus.Completed or JobStatus.CompletedWithWarnings) job.Progress = 1;
            }
            catch (OperationCanceledException)
            {
                result = JobStatus.Cancelled;
            }
            catch (Exception e)
            {
                job.Detail = e.ToString();
                job.Message = e.Message;
                result = JobStatus.Failed;
            }
            job.Stop();
            job.Status = result;
            return result;
        });
}
