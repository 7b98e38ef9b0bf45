namespace LorreVex.UI.ViewModels;

/// <summary>Texts of the hex and export pages. Display texts were not shipped and stay empty; keys, formats and compared values hold what callers need.</summary>
public static class I
{
    public static class TextLiterals
    {
        public const string BinaryFileFilter = "All files|*.*";
        public const string ByteCountFormat = "N0";
        public const string ChecksumRebuilt = "";
        public const string ConfirmPatchChecksum = "";
        public const string ConfirmPatchEnd = "";
        public const string ConfirmPatchFile = "";
        public const string ConfirmPatchNew = "";
        public const string ConfirmPatchOffset = "";
        public const string ConfirmPatchOld = "";
        public const string ConfirmPatchPage = "";
        public const string ConfirmPatchTitle = "";
        public const string DifferencesPrefix = "";
        public const string DifferencesSuffix = "";
        public const string Empty = "";
        public const string ExportFinished = "";
        public const string NoDatabase = "";
        public const string NoMatch = "";
        public const string NoWorkingCopy = "";
        public const string One = "1";
        public const string PageSuffix = "";
        public const string PatchCrossesPage = "";
        public const string PatchWritten = "";
        public const string PremiumTitle = "";
        public const string RecoverPage = "Recover";
        public const string RegionFilePrefix = "";
        public const string SaveRegionTitle = "";
        public const string Space = " ";
        public const string StatusEnd = "";
        public const string WalSuffix = ".ldf";
        public const string X00 = "0x";
        public const string X02 = "X2";
        public const string Zero = "0";
    }
}
