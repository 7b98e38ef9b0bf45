namespace LorreVex.Validation
{
    /// <summary>
    /// Unassigned values default to RecoveryCompleted, the zero member, not NotValidated.
    /// </summary>
    public enum FinalStatus
    {
        RecoveryCompleted,
        CompletedWithWarnings,
        PartialRecovery,
        Failed,
        NotValidated
    }
}
