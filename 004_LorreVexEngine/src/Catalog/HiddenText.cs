namespace gi;

/// <summary>
/// The engine's hidden display texts. Their text is not part of this source: every accessor yields empty text.
/// </summary>
internal static class he
{
    /// <summary>
    /// Each accessor returns empty text, so two results always compare equal and cannot tell one
    /// text from another.
    /// </summary>
    public static string A() => "";
    public static string Bc() => "";
    /// <summary>
    /// FA and Fa differ only by case; in C# they are distinct members, as are eG and eg and the
    /// other such pairs.
    /// </summary>
    public static string FA() => "";
    public static string Fa() => "";
    public static string aX() => "";
    public static string eG() => "";
    public static string eH() => "";
    public static string eI() => "";
    public static string eJ() => "";
    public static string eK() => "";
    public static string eL() => "";
    public static string eM() => "";
    public static string eN() => "";
    public static string eO() => "";
    public static string eP() => "";
    public static string eQ() => "";
    public static string eR() => "";
    public static string eS() => "";
    public static string eT() => "";
    public static string eU() => "";
    public static string eV() => "";
    public static string eW() => "";
    public static string eX() => "";
    public static string eY() => "";
    public static string eZ() => "";
    /// <summary>
    /// Returns empty text like every other accessor here; a message built from it keeps only its
    /// other parts.
    /// </summary>
    public static string ef() => "";
    public static string eg() => "";
    public static string eh() => "";
    public static string ei() => "";
    public static string ej() => "";
    public static string ek() => "";
    public static string el() => "";
    public static string em() => "";
    public static string en() => "";
    public static string eo() => "";
    public static string ep() => "";
    public static string eq() => "";
    public static string er() => "";
    public static string es() => "";
    public static string et() => "";
    public static string eu() => "";
    public static string ev() => "";
    public static string ew() => "";
    public static string ex() => "";
    public static string ey() => "";
    public static string ez() => "";
}
