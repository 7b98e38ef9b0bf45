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
        NotValidated,
        /// <summary>The result needs a specialist's review.</summary>
        Escalate,

        // The other names the UI uses.
        Success = RecoveryCompleted,
        Pass = RecoveryCompleted,
        Passed = RecoveryCompleted,
        Warning = CompletedWithWarnings,
        PartialSuccess = PartialRecovery,
        PartiallyRecovered = PartialRecovery,
        Fail = Failed,
        Unverified = NotValidated,
    }
}
