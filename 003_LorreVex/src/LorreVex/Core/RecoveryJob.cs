using System.Diagnostics;

namespace LorreVex.Core;

/// <summary>
/// One long-running operation: what it works on, how far it has come and how it ended.
/// <see cref="Changed"/> fires on whichever thread changed the job.
/// </summary>
public sealed class RecoveryJob
{
    private static int lastId;
    private readonly CancellationTokenSource cancel = new();
    private readonly Stopwatch clock = new();
    private JobStatus status = JobStatus.Queued;
    private string stage = "";
    private double progress;
    private string message = "";

    public RecoveryJob(string operation, string source, string reference)
    {
        Id = Interlocked.Increment(ref lastId);
        Operation = operation;
        Source = source;
        Reference = reference;
        ProgressReporter = new Reporter(this);
    }

    public int Id { get; }
    public string Operation { get; }
    public string Source { get; }
    public string Reference { get; }
    /// <summary>More than <see cref="Message"/> says: for a failed job, the whole exception.</summary>
    public string Detail { get; set; } = "";

    public JobStatus Status { get => status; set { status = value; OnChanged(); } }
    public string Stage { get => stage; set { stage = value; OnChanged(); } }
    /// <summary>How far the job has come, 0 to 1.</summary>
    public double Progress { get => progress; set { progress = value; OnChanged(); } }
    public string Message { get => message; set { message = value; OnChanged(); } }
    public long Recovered { get; set; }
    public int Warnings { get; set; }
    public int Errors { get; set; }

    /// <summary>Time spent running so far, or in all once finished.</summary>
    public TimeSpan Elapsed => clock.Elapsed;
    public CancellationToken Token => cancel.Token;
    /// <summary>Sets <see cref="Stage"/> and <see cref="Progress"/> from the work's own progress reports.</summary>
    public IProgress<WorkProgress> ProgressReporter { get; }

    public event Action<RecoveryJob>? Changed;

    public void Cancel()
    {
        cancel.Cancel();
        OnChanged();
    }

    internal void Start() => clock.Start();
    internal void Stop() => clock.Stop();

    private void OnChanged() => Changed?.Invoke(this);

    private sealed class Reporter(RecoveryJob job) : IProgress<WorkProgress>
    {
        public void Report(WorkProgress value)
        {
            job.stage = value.Stage;
            job.Progress = value.Fraction;
        }
    }
}
