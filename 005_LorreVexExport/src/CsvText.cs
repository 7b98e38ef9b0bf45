namespace LorreVex.Export;

/// <summary>RFC 4180 cells for the CSV exports.</summary>
public static class CsvText
{
    /// <summary>The value as it is, or in double quotes with inner quotes doubled when it holds a comma, quote, CR or LF.</summary>
    public static string Cell(string value) =>
        value.AsSpan().IndexOfAny(",\"\r\n") < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
