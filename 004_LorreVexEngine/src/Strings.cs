namespace LorreVex.Engine;

/// <summary>
/// The engine's hidden display texts. Their text is not part of this source: every accessor yields empty text.
/// </summary>
internal static class Strings
{
    /// <summary>
    /// Every accessor returns empty text, so a message built from these, such as OpeningPrefix plus
    /// OpeningSuffix, gets nothing from them.
    /// </summary>
    public static string Bc() => "";
    public static string EvidenceAssigned() => "";
    public static string EvidenceHeader() => "";
    public static string EvidenceNone() => "";
    public static string EvidencePagesPrefix() => "";
    public static string EvidencePagesSuffix() => "";
    public static string OpeningPrefix() => "";
    public static string OpeningSuffix() => "";
    public static string ScanningPrefix() => "";
    public static string UnnumberedFilePrefix() => "";
    public static string UnnumberedFileSuffix() => "";
    public static string UnnumberedFileTitle() => "";
    /// <summary>
    /// bC and Bc differ only by case and are distinct members in C#, as are bc and bC.
    /// </summary>
    public static string bC() => "";
    public static string bD() => "";
    public static string bG() => "";
    public static string bH() => "";
    public static string bI() => "";
    public static string bJ() => "";
    public static string bK() => "";
    public static string bL() => "";
    public static string bM() => "";
    public static string bN() => "";
    public static string bO() => "";
    public static string bP() => "";
    public static string bQ() => "";
    public static string bb() => "";
    public static string bc() => "";
    public static string bf() => "";
    public static string bg() => "";
    public static string bh() => "";
    public static string bi() => "";
    public static string bj() => "";
    public static string bk() => "";
    public static string bl() => "";
    public static string bm() => "";
    public static string bn() => "";
    public static string bo() => "";
    public static string bp() => "";
    public static string gD() => "";
}
