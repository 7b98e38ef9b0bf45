namespace LorreVex.Core;

/// <summary>Display text for a <see cref="JobStatus"/>, and whether a job in it has ended.</summary>
public static class JobStatusText
{
    /// <summary>
    /// Queued and the in-progress states count as unfinished, and so does any value not listed
    /// here.
    /// </summary>
    public static bool IsFinished(JobStatus s) => s is JobStatus.Completed or JobStatus.CompletedWithWarnings
        or JobStatus.PartialRecovery or JobStatus.Failed or JobStatus.Cancelled
        or JobStatus.Unverified or JobStatus.DependencyFailed;

    /// <summary>
    /// A value without a case falls back to its enum name, so an added state still shows some text.
    /// </summary>
    public static string Text(JobStatus s) => s switch
    {
        JobStatus.Queued => "Queued",
        JobStatus.Analyzing => "Analyzing",
        JobStatus.Recovering => "Recovering",
        JobStatus.Repairing => "Repairing",
        JobStatus.Validating => "Validating",
        JobStatus.Running => "Running",
        JobStatus.Writing => "Writing",
        JobStatus.ReceivingAndValidating => "Receiving and validating",
        JobStatus.Completed => "Completed",
        JobStatus.CompletedWithWarnings => "Completed with warnings",
        JobStatus.PartialRecovery => "Partial recovery",
        JobStatus.Failed => "Failed",
        JobStatus.Cancelled => "Cancelled",
        JobStatus.Unverified => "Unverified",
        JobStatus.DependencyFailed => "Dependency failed",
        _ => s.ToString(),
    };
}
