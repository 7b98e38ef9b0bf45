using System.Net;
using System.Text;
using LorreVex.Core;
using LorreVex.Engine.Records;

namespace LorreVex.Export;

/// <summary>
/// Self-contained report. Caps the number of rows drawn per table because the full picture belongs in
/// the CSV, JSON or script, and the point of this file is one the browser can open without choking.
/// </summary>
public sealed class HtmlSink : IRowSink
{
    /// <summary>
    /// Rows for every table build up in memory and the file is written only once, in Complete.
    /// </summary>
    private readonly string _path;
    private readonly int _rowsPerTable;
    private int _shown;
    private readonly StringBuilder _rows = new();
    public string Description => "HTML report " + Path.GetFileName(_path);

    public HtmlSink(string path, int rowsPerTable = 200) { _path = path; _rowsPerTable = rowsPerTable; }

    private static string H(string value) => WebUtility.HtmlEncode(value);

    public void BeginTable(TableRecoveryItem item)
    {
        _shown = 0;
        _rows.Append("<section><h2>" + H(item.Name) + "  <small>definition from " + H(item.DefinitionSource)
            + "</small></h2><table><thead><tr><th>_conf</th><th>_src</th>");
        foreach (var c in item.Columns) _rows.Append($"<th>{H(c.Name)}<small> {H(c.Column.TypeName)}</small></th>");
        _rows.Append("</tr></thead><tbody>");
    }

    public void Row(TableRecoveryItem item, RecoveredRow row)
    {
        // The counter keeps rising past the cap, but only the first _rowsPerTable rows of each
        // table (200 by default) are added.
        if (_shown++ >= _rowsPerTable) return;
        // The row opens with its confidence and source cells, under the _conf and _src headings.
        // The CSS classes c0 to c3 in Complete colour the confidence cell, c3 for Confirmed.
        _rows.Append($"<tr><td class='c{3 - (int)row.Confidence}'>{row.Confidence}</td><td>{H(row.Where.ToString())}</td>");
        for (int i = 0; i < row.Values.Length; i++)
        {
            string text = row.States[i] switch
            {
                ValueState.Ok => SqlText.Display(row.Values[i]),
                ValueState.Null => "NULL",
                // Any other state is shown by its own name.
                _ => row.States[i].ToString(),
            };
            // A long value is cut to 120 characters and given a marker, so a 500-character value
            // shows as 120 characters followed by the marker.
            if (text.Length > 120) text = text[..120] + "... (filter)";
            _rows.Append(row.States[i] == ValueState.Ok ? $"<td>{H(text)}</td>" : $"<td class='miss'>{H(text)}</td>");
        }
        _rows.Append("</tr>");
    }

    public void EndTable(TableRecoveryItem item, TableRecoveryResult result)
    {
        // The note about shown rows appears only when the recovered count is greater than the cap.
        _rows.Append("</tbody></table><p>" + result.RowsRecovered.ToString("N0") + " rows recovered"
            + (result.RowsRecovered > _rowsPerTable ? " ( — first " + _rowsPerTable + " rows shown; all rows are in CSV / JSON / script)" : "")
            + ".</p></section>");
    }

    public void Complete(IReadOnlyList<TableRecoveryResult> results)
    {
        var sb = new StringBuilder()
            .Append("<!doctype html><meta charset=\"utf-8\"><title>LORREVEX respuesta</title>")
            .Append("<style>body{font:14px/1.4 sans-serif;margin:2rem;color:#111}table{border-collapse:collapse;margin:1rem 0}")
            .Append("th,td{border:1px solid #bbb;padding:2px 6px;text-align:left;vertical-align:top}th{background:#eee}")
            .Append(".miss{color:#9C0006}.c3,.c2{color:#555}.c1{color:#9C6500}.c0{color:#9C0006}small{color:#666}</style>");
        sb.Append($"<h1>{H(Branding.Name)}</h1><p><strong>{H(Localization.Text.Hypothesis)}</strong> {DateTime.Now:O}</p>");
        sb.Append("<h2>Summary</h2><table><thead><tr><th>Table</th><th>Recovered</th><th>Partial</th><th>Expected</th><th>Status</th></tr></thead><tbody>");
        foreach (var r in results)
            sb.Append($"<tr><td>{H(r.Table)}</td><td>{r.RowsRecovered:N0}</td><td>{r.RowsPartial:N0}</td><td>{(r.ExpectedRows > 0 ? r.ExpectedRows.ToString("N0") : "—")}</td><td>{r.Outcome}</td></tr>");
        sb.Append("</tbody></table><h2>Tables</h2>").Append(_rows).Append($"<p><small>{H("Nothing was written back to the image.")}</small></p>");
        // The report is written without a byte order mark; the encoding is stated in the page's
        // meta charset instead.
        File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// All output happens in Complete, so there is nothing to release here.
    /// </summary>
    public void Dispose() { }
}
