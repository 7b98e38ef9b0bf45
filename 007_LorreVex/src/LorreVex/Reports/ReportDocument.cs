using LorreVex.Core;

namespace LorreVex.Reports;

/// <summary>A finished report: title, case, sections in print order and the structured data for the JSON.</summary>
public sealed class ReportDocument
{
    public string Title { get; init; } = "";
    public string CaseId { get; init; } = "";
    public string Edition { get; init; } = "";
    public string? Banner { get; init; }
    /// <summary>Serialized by the JSON writer under its runtime type.</summary>
    public object? Data { get; init; }
    public DateTime GeneratedAt { get; init; } = DateTime.Now;
    public string SoftwareVersion { get; init; } = Branding.Version;
    public List<ReportSection> Sections { get; } = new();
}

/// <summary>One titled part of a report: key / value facts, tables, then closing paragraphs.</summary>
public sealed record ReportSection(string Title, IReadOnlyList<(string Key, string Value)> Facts,
    IReadOnlyList<ReportTable> Tables, IReadOnlyList<string> Paragraphs);

/// <summary>A table; Widths are fractions of the usable page width, one per header.</summary>
public sealed record ReportTable(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<ReportCell>> Rows,
    IReadOnlyList<double> Widths, string? Note = null);

/// <summary>One table cell and its colour tone.</summary>
public sealed record ReportCell(string Text, CellTone Tone);
