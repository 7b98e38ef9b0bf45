/*
 * Writes one report into a new folder in up to three formats, then records a SHA-256 line for each
 * written file in a manifest. WriteAll picks a sanitized name and folder, then calls WritePdf,
 * ToHtml and ToJson according to the format flags. HTML is built by string appending with every
 * piece of report text passed through HtmlEncodeText, and JSON by serializing an anonymous
 * projection. The PDF is assembled as a MigraDoc Document by Build and rendered inside a lock,
 * after the font resolver is registered. Wrap inserts break points into long unspaced values in
 * PDF cells only.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorreVex.Core;
using LorreVex.Core.Safety;
using Fonts;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;

namespace LorreVex.Reports;

/// <summary>
/// Writes a <see cref="ReportDocument"/> to disk as editable HTML, structured JSON and — via
/// MigraDoc — a laid-out PDF.
///
/// The HTML/JSON are written directly. The PDF is built with MigraDoc's object model
/// (Document → Section → Header/Footer/Paragraph/Table) and rendered by PdfSharp, which handles
/// pagination, fonts, tables, repeated table headers and per-page footers.
/// </summary>
public static class ReportWriter
{
    // Palette shared with the HTML report (kept in sync by hand).
    private static readonly Color Accent = new(30, 86, 217);
    /// <summary>
    /// RGB values that match the hex colors in the HTML CSS, e.g. Heading (11, 41, 90) is #0B295A.
    /// </summary>
    private static readonly Color Heading = new(11, 41, 90);
    private static readonly Color Fg = new(15, 23, 42);
    private static readonly Color Muted = new(100, 116, 139);
    private static readonly Color Border = new(226, 232, 240);
    private static readonly Color Shade = new(230, 238, 255);
    private static readonly Color Good = new(16, 124, 65);
    private static readonly Color Bad = new(200, 50, 43);
    private static readonly Color Warn = new(180, 95, 6);
    /// <summary>
    /// Only WritePdf takes this lock, and RenderDocument and Build run solely inside it.
    /// </summary>
    private static readonly object PdfGate = new(); // PdfSharp is single-threaded

    /// <summary>
    /// The report logo embedded in this assembly, or null when it is not present.
    /// </summary>
    public static byte[]? LogoBytes()
    {
        // The resource is read again on every call; ToHtml and Build each call this once per
        // report.
        using var stream = typeof(ReportWriter).Assembly.GetManifestResourceStream("LorreVex.Reports.Branding.galvomex-logo.png");
        if (stream == null)
        {
            return null;
        }
        // Copying into a MemoryStream yields an array that outlives the resource stream disposed
        // by the using.
        var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Returns paths in PDF, HTML, JSON order, only for the flags set; with no flags it returns an
    /// empty list and still writes an empty manifest.
    /// </summary>
    public static IReadOnlyList<string> WriteAll(ReportDocument report, string reportsFolder, ReportFormats formats, string baseName)
    {
        // The timestamp is to the second, so two runs in the same second with the same case and
        // base name produce the same name; the folder path then goes through
        // PathSafety.UniquePath.
        var name = PathSafety.SanitizeFileName($"{report.CaseId}_{baseName}_{report.GeneratedAt:yyyyMMdd_HHmmss}");
        var folder = PathSafety.UniquePath(Path.Combine(reportsFolder, name));
        Directory.CreateDirectory(folder);

        var written = new List<string>();
        if (formats.HasFlag(ReportFormats.Pdf))
        {
            // WritePdf opens its file with FileMode.CreateNew, so an existing file throws; any
            // exception here ends WriteAll before HTML, JSON and the manifest are written.
            var path = Path.Combine(folder, name + ".pdf");
            WritePdf(report, path);
            written.Add(path);
        }
        if (formats.HasFlag(ReportFormats.Html))
        {
            var path = Path.Combine(folder, name + ".html");
            // Encoding.UTF8 writes a byte order mark at the start of the file.
            File.WriteAllText(path, ToHtml(report), Encoding.UTF8);
            written.Add(path);
        }
        if (formats.HasFlag(ReportFormats.Json))
        {
            var path = Path.Combine(folder, name + ".json");
            File.WriteAllText(path, ToJson(report), Encoding.UTF8);
            written.Add(path);
        }

        // Manifest: checksums so an edited or damaged report is detectable afterwards.
        var manifest = new StringBuilder();
        // Each line is "hash, two spaces, file name", the layout read by sha256sum-style checkers;
        // the manifest does not list itself.
        foreach (var file in written)
        {
            manifest.Append(FileHashing.Sha256(file) + "  " + Path.GetFileName(file) + "\n");
        }
        File.WriteAllText(Path.Combine(folder, "manifest.sha256"), manifest.ToString());
        return written;
    }

    // ------------------------------------------------------------------ HTML / JSON

    public static string ToHtml(ReportDocument r)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html>");
        sb.Append("<html><head><meta charset=\"utf-8\">");
        // Every piece of report text is encoded before it enters the markup; only fixed CSS and
        // markup are appended raw.
        sb.Append($"<title>{HtmlEncodeText(r.Title)} – {HtmlEncodeText(r.CaseId)}</title><style>");
        sb.Append("body{font-family:Segoe UI,Arial,sans-serif;color:#0F172A;margin:28px}h1{color:#0B295A;border-bottom:3px solid #1E56D9;padding-bottom:6px;margin:0 0 4px}");
        sb.Append("h2{color:#0B295A;font-size:15px;margin:26px 0 8px;border-bottom:1px solid #e2e8f0;padding-bottom:4px}.muted{color:#64748b;font-size:12px}");
        sb.Append("table{border-collapse:collapse;width:100%;margin:6px 0}th,td{border:1px solid #e2e8f0;padding:6px 9px;text-align:left;font-size:12.5px;vertical-align:top}");
        sb.Append("th{background:#eef3fb;color:#0B295A}.kv td:first-child{width:32%;color:#475569}");
        // The .Good, .Bad, .Warn and .Muted classes are matched by CellTone names emitted as class
        // attributes below.
        sb.Append(".Good{color:#107c41}.Bad{color:#c83232;font-weight:bold}.Warn{color:#b45f06}.Muted{color:#64748b}.foot{margin-top:34px;border-top:2px solid #e2e8f0;padding-top:10px;color:#64748b;font-size:11px}img.logo{height:48px}");
        // The header is a borderless two-cell table, with the logo in the first cell and the title
        // in the second.
        sb.Append("</style></head><body><table style=\"border:0;width:auto;margin-bottom:14px\"><tr><td style=\"border:0;padding-right:14px\">");

        // Branding block — logo + header. The logo is inlined as a data URI so the HTML file
        // stays a single self-contained, editable document.
        var logo = LogoBytes();
        // Without a logo the first cell is left empty, so the title keeps its position.
        if (logo != null)
        {
            sb.Append($"<img class=\"logo\" alt=\"CytevanPro\" src=\"data:image/png;base64,{Convert.ToBase64String(logo)}\">");
        }
        sb.Append("</td><td style=\"border:0\">");
        sb.Append($"<h1>{HtmlEncodeText(r.Title)}</h1><div class=\"muted\">{HtmlEncodeText(Branding.SoftwareName)} {HtmlEncodeText(r.SoftwareVersion)}  ·  case {HtmlEncodeText(r.CaseId)}</div></td></tr></table>");
        // A null Banner adds nothing.
        if (r.Banner != null)
        {
            sb.Append($"<div class=\"Warn\">{HtmlEncodeText(r.Banner)}</div>");
        }

        foreach (var section in r.Sections)
        {
            sb.Append($"<h2>{HtmlEncodeText(section.Title)}</h2>");
            // A section with no facts gets no key/value table; the kv class gives the key column
            // 32% of the width.
            if (section.Facts.Count > 0)
            {
                sb.Append("<table class=\"kv\">");
                foreach (var (k, v) in section.Facts)
                {
                    sb.Append($"<tr><td>{HtmlEncodeText(k)}</td><td>{HtmlEncodeText(v)}</td></tr>");
                }
                sb.Append("</table>");
            }
            foreach (var table in section.Tables)
            {
                // Unlike the PDF, rows here are not cut to the header count, so a longer row shows
                // extra cells.
                sb.Append("<table><tr>");
                foreach (var header in table.Headers)
                {
                    sb.Append($"<th>{HtmlEncodeText(header)}</th>");
                }
                sb.Append("</tr>");
                foreach (var row in table.Rows)
                {
                    sb.Append("<tr>");
                    foreach (var cell in row)
                    {
                        // Tone is a closed enum, so its name is safe to emit raw as a class
                        // name; the cell TEXT still goes through HtmlEncodeText().
                        sb.Append(cell.Tone != CellTone.Default
                            ? $"<td class=\"{cell.Tone}\">{HtmlEncodeText(cell.Text)}</td>"
                            : $"<td>{HtmlEncodeText(cell.Text)}</td>");
                    }
                    sb.Append("</tr>");
                }
                sb.Append("</table>");
                if (table.Note != null)
                {
                    sb.Append($"<div class=\"muted\">{HtmlEncodeText(table.Note)}</div>");
                }
            }
            // Paragraphs always follow the section's facts and tables, whatever their order in the
            // source.
            foreach (var paragraph in section.Paragraphs)
            {
                sb.Append($"<div class=\"muted\">{HtmlEncodeText(paragraph)}</div>");
            }
        }
        sb.Append($"<div class=\"foot\">{HtmlEncodeText(Branding.CompanyName)}  ·  {HtmlEncodeText(Branding.WebsiteUrl)}  ·  Generated {r.GeneratedAt:yyyy-MM-dd HH:mm:ss}  ·  {HtmlEncodeText(Branding.SoftwareName)} {HtmlEncodeText(r.SoftwareVersion)}</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Facts become key/value objects and table rows keep only cell text, so tones and Widths are
    /// dropped; Banner is not written, while Edition and Data appear only here. Enums serialize as
    /// their names through JsonStringEnumConverter.
    /// </summary>
    public static string ToJson(ReportDocument r) => JsonSerializer.Serialize(new
    {
        software = Branding.SoftwareName,
        version = r.SoftwareVersion,
        edition = r.Edition,
        generatedAt = r.GeneratedAt,
        caseId = r.CaseId,
        title = r.Title,
        sections = r.Sections.Select(s => new
        {
            s.Title,
            facts = s.Facts.Select(f => new { key = f.Key, value = f.Value }),
            tables = s.Tables.Select(t => new { t.Headers, rows = t.Rows.Select(row => row.Select(c => c.Text)), t.Note }),
            s.Paragraphs,
        }),
        r.Data,
    }, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } });

    // ------------------------------------------------------------------ PDF (MigraDoc)

    public static void WritePdf(ReportDocument r, string path)
    {
        // PdfSharp holds global state and is single-threaded.
        lock (PdfGate)
        {
            RenderDocument(r, path);
        }
    }

    private static void RenderDocument(ReportDocument r, string path)
    {
        // PdfSharp has no built-in fonts, so the resolver must be in place before rendering;
        // repeated calls return at once.
        ReportFontResolver.EnsureRegistered();
        // Build creates the whole object model first, and RenderDocument lays it out into pages.
        var renderer = new PdfDocumentRenderer { Document = Build(r) };
        renderer.RenderDocument();
        // Metadata is set after layout and before Save, so it ends up in the saved file.
        renderer.PdfDocument.Info.Title = r.Title + " – " + r.CaseId;
        renderer.PdfDocument.Info.Author = Branding.CompanyName;
        renderer.PdfDocument.Info.Creator = Branding.SoftwareName + " " + r.SoftwareVersion;
        // CreateNew refuses to overwrite an existing file.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        // false leaves the stream open for the using to dispose.
        renderer.PdfDocument.Save(stream, false);
    }

    private static Document Build(ReportDocument r)
    {
        var doc = new Document();

        // Every paragraph without its own format inherits this font, size and color; the family
        // name "Arial" is passed to whichever font resolver is installed.
        var body = doc.Styles["Normal"]!;
        body.Font.Name = "Arial";
        body.Font.Size = 8.5;
        body.Font.Color = Fg;

        var heading = doc.Styles["Heading1"]!;
        heading.Font.Size = 12.5;
        heading.Font.Bold = true;
        heading.Font.Color = Heading;
        heading.ParagraphFormat.SpaceBefore = Unit.FromPoint(14);
        heading.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);
        // KeepWithNext stops a heading from being left alone at the bottom of a page.
        heading.ParagraphFormat.KeepWithNext = true;
        heading.ParagraphFormat.Borders.Bottom.Width = 1.2;
        heading.ParagraphFormat.Borders.Bottom.Color = Accent;

        var section = doc.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.Orientation = Orientation.Landscape;
        section.PageSetup.TopMargin = Unit.FromCentimeter(2.0);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.8);
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromCentimeter(1.5);
        // 29.7 cm minus two 1.5 cm margins gives 26.7 cm, about 756.85 points; every column width
        // is a fraction of this.
        var pagePoints = Unit.FromCentimeter(26.7).Point; // A4 landscape width minus both margins

        // Running header/footer appear on every page of the report.
        var running = section.Headers.Primary.AddParagraph($"{Branding.CompanyName}  ·  {Branding.SoftwareName}  ·  case {r.CaseId}");
        running.Format.Font.Size = 7;
        running.Format.Font.Color = Muted;
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Font.Size = 7;
        footer.Format.Font.Color = Muted;
        footer.AddText(Branding.WebsiteUrl + "   ·   page ");
        // The fields are filled in per page at render time, giving footers like "page 3 / 12".
        footer.AddPageField();
        footer.AddText(" / ");
        footer.AddNumPagesField();

        // Logo above the title.
        var logo = LogoBytes();
        if (logo != null)
        {
            // MigraDoc takes a "base64:" image source, so the logo needs no temporary file.
            var shape = section.AddImage("base64:" + Convert.ToBase64String(logo));
            shape.Width = Unit.FromCentimeter(10);
        }

        var title = section.AddParagraph(r.Title);
        title.Format.Font.Size = 20;
        title.Format.Font.Bold = true;
        title.Format.Font.Color = Heading;
        title.Format.SpaceBefore = Unit.FromPoint(6);

        section.AddParagraph($"Case {r.CaseId}   ·   generated {r.GeneratedAt:yyyy-MM-dd HH:mm:ss}  ·  {Branding.SoftwareName} {r.SoftwareVersion}")
            .Format.Font.Color = Muted;
        if (r.Banner != null)
        {
            var banner = section.AddParagraph(r.Banner);
            banner.Format.Font.Color = Warn;
        }

        foreach (var reportSection in r.Sections)
        {
            // Uses the Heading1 style set above, with its accent bottom border.
            section.AddParagraph(reportSection.Title, "Heading1");

            if (reportSection.Facts.Count > 0)
            {
                var kv = section.AddTable();
                kv.Borders.Width = 0.4;
                kv.Borders.Color = Border;
                // A 25/75 split: about 189.2 points for keys and 567.6 for values.
                kv.AddColumn(Unit.FromPoint(pagePoints * 0.25));
                kv.AddColumn(Unit.FromPoint(pagePoints * 0.75));
                foreach (var (key, fact) in reportSection.Facts)
                {
                    var row = kv.AddRow();
                    // Keys are not passed through Wrap; only the values are.
                    row.Cells[0].AddParagraph(key).Format.Font.Color = Muted;
                    row.Cells[1].AddParagraph(Wrap(fact));
                }
            }

            foreach (var reportTable in reportSection.Tables)
            {
                var table = section.AddTable();
                table.Borders.Width = 0.4;
                table.Borders.Color = Border;
                // One column per Widths entry, e.g. 0.2 gives about 151.4 points; the header loop
                // below assumes at least as many columns as headers.
                foreach (var width in reportTable.Widths)
                {
                    table.AddColumn(Unit.FromPoint(pagePoints * width));
                }

                var header = table.AddRow();
                // Heading rows repeat at the top of each page the table spans.
                header.HeadingFormat = true; // repeats on every page the table spans
                header.Shading.Color = Shade;
                for (var i = 0; i < reportTable.Headers.Count; i++)
                {
                    var paragraph = header.Cells[i].AddParagraph(reportTable.Headers[i]);
                    paragraph.Format.Font.Bold = true;
                    paragraph.Format.Font.Color = Heading;
                }
                foreach (var row in reportTable.Rows)
                {
                    var tableRow = table.AddRow();
                    // Cells past the header count are dropped, and a shorter row leaves its
                    // remaining cells empty.
                    for (var i = 0; i < row.Count && i < reportTable.Headers.Count; i++)
                    {
                        var paragraph = tableRow.Cells[i].AddParagraph(Wrap(row[i].Text));
                        paragraph.Format.Font.Size = 7.5;
                        if (row[i].Tone != CellTone.Default)
                        {
                            // Good, Warn and Bad are colored and bold; Muted and any other
                            // non-default tone get the muted color, not bold.
                            paragraph.Format.Font.Color = row[i].Tone switch
                            {
                                CellTone.Good => Good,
                                CellTone.Warn => Warn,
                                CellTone.Bad => Bad,
                                _ => Muted,
                            };
                            paragraph.Format.Font.Bold = row[i].Tone != CellTone.Muted;
                        }
                    }
                }
                // The note is a separate paragraph placed right after its table.
                if (reportTable.Note != null)
                {
                    var note = section.AddParagraph(reportTable.Note);
                    note.Format.Font.Color = Muted;
                    note.Format.Font.Size = 7.5;
                }
            }

            foreach (var paragraph in reportSection.Paragraphs)
            {
                var p = section.AddParagraph(paragraph);
                p.Format.Font.Color = Muted;
                p.Format.Font.Size = 7.5;
                p.Format.SpaceBefore = Unit.FromPoint(3);
            }
        }

        return doc;
    }

    /// <summary>
    /// Example: a 50-character token without spaces gives (50 + 15) / 16 = 4 chunks of 16, 16, 16
    /// and 2 characters joined by zero-width spaces, which give MigraDoc break points without
    /// changing the visible text. Text of 40 characters or fewer, or with any space, comes back
    /// unchanged.
    /// </summary>
    private static string Wrap(string text)
    {
        // MigraDoc wraps on spaces; force-break pathological tokens longer than a cell.
        if (text.Length > 40 && !text.Contains(' '))
        {
            return string.Join("\u200b", Enumerable.Range(0, (text.Length + 15) / 16).Select(i => text.Substring(i * 16, Math.Min(16, text.Length - i * 16))));
        }
        return text;
    }

    /// <summary>
    /// Used for every piece of report text in ToHtml.
    /// </summary>
    internal static string HtmlEncodeText(string text) => WebUtility.HtmlEncode(text);
}
