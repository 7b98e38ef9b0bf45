using System.Text;

namespace LorreVex.Engine.Catalog;

/// <summary>
/// What a column's collation id (<c>sys.columns.collation_id</c>) says: its name and the code page
/// of its char, varchar and text values. The top byte is the SQL sort order (0 for a Windows
/// collation), the next bits the comparison flags, the low 12 bits the Windows collation.
/// </summary>
public static class Collations
{
    static Collations() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private const int DefaultCodePage = 1252;

    /// <summary>Flags 0xD0: case-insensitive, kana- and width-insensitive, accent-sensitive; 0xC0 the case-sensitive form.</summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [0x3400D008] = "SQL_Latin1_General_CP1_CI_AS",
        [0x0000D008] = "Latin1_General_CI_AS",
    };

    public static string? Name(int collationId) => Names.GetValueOrDefault(collationId);

    public static Encoding EncodingFor(int collationId)
    {
        try { return Encoding.GetEncoding(CodePageOf(collationId)); }
        catch (ArgumentException) { return Encoding.GetEncoding(DefaultCodePage); }
    }

    /// <summary>The code page of a SQL sort order, by its ranges; a Windows collation is taken as Latin-1 (1252).</summary>
    private static int CodePageOf(int collationId) => ((collationId >> 24) & 0xFF) switch
    {
        0 => DefaultCodePage,
        >= 30 and <= 34 => 437,
        >= 40 and <= 49 => 850,
        >= 80 and <= 96 => 1250,
        >= 104 and <= 108 => 1251,
        >= 112 and <= 124 => 1253,
        >= 128 and <= 130 => 1254,
        >= 136 and <= 138 => 1255,
        >= 144 and <= 146 => 1256,
        >= 152 and <= 160 => 1257,
        >= 192 and <= 193 => 932,
        >= 194 and <= 195 => 949,
        >= 196 and <= 197 => 950,
        >= 198 and <= 199 => 936,
        >= 200 and <= 201 => 874,
        _ => DefaultCodePage,
    };
}
