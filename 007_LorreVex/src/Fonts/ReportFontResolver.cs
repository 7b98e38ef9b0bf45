using PdfSharp.Fonts;

namespace Fonts;

/// <summary>
/// Supplies fonts to the PDF layout engine. PdfSharp ships with NO fonts; this resolver maps
/// every requested family to an Arial-style face, taken from the font files embedded in this
/// library or, failing that, from the system font folder, so the PDFs embed their fonts.
/// </summary>
internal sealed class ReportFontResolver : IFontResolver
{
    private const string FacePrefix = "ReportFonts/";

    private static readonly string WindowsFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    // Candidate files in the system font folder, tried in order when the embedded font is
    // missing; the regular face is always tried last.
    private static readonly Dictionary<string, string[]> Files = new()
    {
        ["Arial"] = new[] { "arial.ttf", "LiberationSans-Regular.ttf" },
        ["Arial#B"] = new[] { "arialbd.ttf", "LiberationSans-Bold.ttf" },
        ["Arial#I"] = new[] { "ariali.ttf", "LiberationSans-Italic.ttf" },
        ["Arial#BI"] = new[] { "arialbi.ttf", "LiberationSans-BoldItalic.ttf" },
    };

    private static readonly object Gate = new();
    private static bool _registered;

    /// <summary>Installs the resolver once, preserving any resolver the host already set.</summary>
    public static void EnsureRegistered()
    {
        // The lock makes the check-then-set run once, even when several threads call it at the
        // same time.
        lock (Gate)
        {
            if (_registered)
            {
                return;
            }
            // The ??= keeps a resolver that the host application has already set. In that case
            // this class is never used, even though _registered is set.
            GlobalFontSettings.FontResolver ??= new ReportFontResolver();
            _registered = true;
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // The requested family is ignored. Every font request is mapped to one of the four Arial
        // faces by its weight and style.
        var family = bold
            ? (italic ? "Arial#BI" : "Arial#B")
            : (italic ? "Arial#I" : "Arial");
        return new FontResolverInfo(FacePrefix + family);
    }

    public byte[]? GetFont(string faceName)
    {
        // A face name without this prefix comes from some other resolver, and it falls back to the
        // regular face.
        var family = faceName.StartsWith(FacePrefix, StringComparison.Ordinal) ? faceName[FacePrefix.Length..] : "Arial";
        var isBold = family is "Arial#B" or "Arial#BI";
        // Only regular and bold are embedded. Italic faces are served from those two, so they come
        // out upright when the embedded fonts are present.
        var embedded = isBold
            ? "LorreVex.Reports.Branding.LiberationSans-Bold.ttf"
            : "LorreVex.Reports.Branding.LiberationSans-Regular.ttf";
        using (var stream = typeof(ReportFontResolver).Assembly.GetManifestResourceStream(embedded))
        {
            if (stream != null)
            {
                var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        // The style-specific system files are tried first, then the regular ones. If no candidate
        // exists, null is returned, and rendering then has no font for that face.
        var candidates = Files.GetValueOrDefault(family, Files["Arial"]).Concat(Files["Arial"]);
        foreach (var candidate in candidates)
        {
            var path = Path.Combine(WindowsFonts, candidate);
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
        }
        return null;
    }
}
