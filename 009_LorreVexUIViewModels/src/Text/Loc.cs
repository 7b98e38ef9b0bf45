namespace LorreVex.UI.ViewModels;

/// <summary>Texts of the repair page. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class Loc
{
    public static string FriendlyAttention() => "Attention";
    public static string FriendlyNotRecoverable() => "";
    public static string TextDbStepAnalyzeFirst() => "";
    public static string TextDbStepAttachedAs() => "";
    public static string TextDbStepAttachedDbcc() => "";
    public static string TextDbStepAttachedErrors() => "";
    public static string TextDbStepAttachedSuffix() => "";
    public static string TextDbStepAttachedTables() => "";
    public static string TextDbStepAttachedTablesRead() => "";
    public static string TextDbStepAttachingWorkingCopyEmbedded() => "";
    public static string TextDbStepAttachNotPerformed() => "";
    public static string TextDbStepAttachOutcomeUnknown() => "";
    public static string TextDbStepAttachRefused() => "";
    public static string TextDbStepBootPageRecoveredFromReference() => "";
    public static string TextDbStepCatalogUnreadableNoReference() => "";
    public static string TextDbStepCreatingWorkingCopy() => "";
    public static string TextDbStepDatabaseAnalysisNotLoaded() => "";
    public static string TextDbStepDatabaseFiles() => "";
    public static string TextDbStepDbccClean() => "";
    public static string TextDbStepDefaultDatabase() => "";
    public static string TextDbStepErrorsFound() => "";
    public static string TextDbStepHeaderFineNoRepairNeeded() => "";
    public static string TextDbStepHeaderRepairFailed() => "";
    public static string TextDbStepLorreVex() => "";
    public static string TextDbStepNoErrors() => "";
    public static string TextDbStepReferenceCatalogAvailable() => "";
    public static string TextDbStepReferenceHasNoDataFile() => "";
    public static string TextDbStepRefusedAnalyzeDatabase() => "";
    public static string TextDbStepRefusedPreparingWorkingCopy() => "";
    public static string TextDbStepRepairClean() => "";
    public static string TextDbStepRepairNotClean() => "";
    public static string TextDbStepRunning() => "";
    public static string TextDbStepStructuralProposalsNeedRef() => "";
    public static string TextDbStepSuffixUnderscore() => "_";
    public static string TextDbStepVerifiedRowsRead() => "";
    public static string TextDbStepWorkingCopyNotCleanTryingTargeted() => "";
    public static string TextGuardAdvancedRepair() => "";
    public static string TextGuardApply() => "";
    public static string TextGuardAutoRepair() => "";
    public static string TextGuardDbcc() => "";
    public static string TextGuardPropose() => "";
    public static string TextGuardSafeRepair() => "";
    public static string TextGuardValidate() => "";
    public static string TextGuardWorkingCopy() => "";
    public static string TextMuted() => "Muted";
    public static string TextNone() => "";
    public static string TextNumberFormat() => "N0";
    public static string TextRowsSuffix() => "";
    public static string TextTableSeparator() => "";
}
