namespace LorreVex.Validation;

/// <summary>Display text of a final validation verdict.</summary>
public static class FinalStatusText
{
    /// <summary>
    /// Any status without its own arm here reads as not validated.
    /// </summary>
    public static string Text(FinalStatus status) => status switch
    {
        FinalStatus.RecoveryCompleted => "Recovery completed",
        FinalStatus.CompletedWithWarnings => "Completed with warnings",
        FinalStatus.PartialRecovery => "Partial recovery",
        FinalStatus.Failed => "Recovery failed",
        FinalStatus.Escalate => "Needs specialist review",
        _ => "Not validated",
    };
}
