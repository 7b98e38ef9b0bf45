/*
 * Defines five enums; members without an explicit value are numbered from zero in declared order,
 * so reordering members changes their numeric values.
 */
namespace LorreVex.Core;

public enum Confidence { Confirmed, Probable, Partial, Uncertain, Possible, Confidential, Editorial }
public enum EvidenceLevel { Info, Warning, Error }
public enum JobStatus
{
    Queued, Analyzing, Recovering, Repairing, Validating, Completed,
    CompletedWithWarnings, PartialRecovery, Failed, Cancelled,
    Running, Writing, Unverified, DependencyFailed, ReceivingAndValidating,
    /// <summary>
    /// Done and Succeeded take Completed's value, so all three compare equal and convert to the
    /// same integer.
    /// </summary>
    Done = Completed, Succeeded = Completed
}
public enum Recoverability { NotAssessed, Recoverable, PartiallyRecoverable, Unrecoverable }
public enum Severity { Info, Warning, Error, High, Critical, Blocker }
