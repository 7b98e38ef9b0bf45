namespace da;

/// <summary>
/// The export's hidden display texts. Their text is not part of this source: every accessor yields empty text.
/// </summary>
internal static class ds
{
    public static string G() => "";
    public static string aG() => "";
    public static string aJ() => "";
    public static string aQ() => "";
    public static string aR() => "";
    public static string aS() => "";
    public static string aT() => "";
    public static string aU() => "";
    public static string aV() => "";
    public static string aW() => "";
    public static string aX() => "";
    public static string an() => "";
    public static string aq() => "";
    public static string ar() => "";
    public static string @as() => "";
    public static string at() => "";
    public static string au() => "";
    public static string av() => "";
    public static string aw() => "";
    public static string f() => "";
    public static string z() => "";
}
