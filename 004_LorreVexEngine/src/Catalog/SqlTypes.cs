/*
 * Holds static helpers that describe SQL column types by their SqlTypeId: they sort types into
 * fixed-width, legacy large-object, Unicode and ANSI text groups, and build a readable type name
 * from length, precision and scale. FromTi unpacks a single packed integer into type, byte length,
 * precision and scale, and TimeBytes and DecimalBytes give the storage sizes that unpacking uses.
 * A MaxLength of -1 from FromTi is what Name renders with its separate unbounded-length text.
 */
using LorreVex.Core;
using LorreVex.Storage;

namespace LorreVex.Engine.Catalog;

public static class SqlTypes
{
    /// <summary>
    /// Returns true only for the types listed; every other type, including variable-length and
    /// legacy large-object types, is not fixed.
    /// </summary>
    public static bool IsFixed(SqlTypeId t) => t switch
    {
        SqlTypeId.UniqueIdentifier or SqlTypeId.Date or SqlTypeId.Time or SqlTypeId.DateTime2
            or SqlTypeId.DateTimeOffset or SqlTypeId.TinyInt or SqlTypeId.SmallInt or SqlTypeId.Int
            or SqlTypeId.SmallDateTime or SqlTypeId.Real or SqlTypeId.Money or SqlTypeId.DateTime
            or SqlTypeId.Float or SqlTypeId.Bit or SqlTypeId.Decimal or SqlTypeId.Numeric
            or SqlTypeId.SmallMoney or SqlTypeId.BigInt or SqlTypeId.Binary or SqlTypeId.Char
            or SqlTypeId.Timestamp or SqlTypeId.NChar => true,
        _ => false,
    };

    public static bool IsLegacyLob(SqlTypeId t) => t is SqlTypeId.Image or SqlTypeId.Text or SqlTypeId.NText;

    public static bool IsUnicode(SqlTypeId t) => t is SqlTypeId.NText or SqlTypeId.NVarChar or SqlTypeId.NChar;

    public static bool IsAnsiText(SqlTypeId t) => t is SqlTypeId.Text or SqlTypeId.VarChar or SqlTypeId.Char;

    /// <summary>
    /// maxLength is in bytes; userTypeId picks special names for NVarChar and Udt and is otherwise
    /// ignored.
    /// </summary>
    public static string Name(SqlTypeId t, short maxLength, byte precision, byte scale, int userTypeId = 0)
    {
        // Converts a byte length to a character count, so an NChar with maxLength 20 and unit 2
        // prints 10; -1 prints the unbounded text instead.
        string Len(int unit) => maxLength == -1 ? gi.he.eR() : (maxLength / unit).ToString();

        return t switch
        {
            SqlTypeId.Char => gi.he.ef() + Len(1) + gi.he.Bc(),
            SqlTypeId.VarChar => gi.he.eG() + Len(1) + gi.he.Bc(),
            SqlTypeId.NChar => gi.he.eg() + Len(2) + gi.he.Bc(),
            SqlTypeId.NVarChar => userTypeId == 256 ? gi.he.eh() : gi.he.eH() + Len(2) + gi.he.Bc(),
            SqlTypeId.Binary => gi.he.eI() + Len(1) + gi.he.Bc(),
            SqlTypeId.VarBinary => gi.he.ei() + Len(1) + gi.he.Bc(),
            SqlTypeId.Decimal => $"{gi.he.eJ()}{precision}{gi.he.aX()}{scale}{gi.he.Bc()}",
            SqlTypeId.Numeric => $"{gi.he.ej()}{precision}{gi.he.aX()}{scale}{gi.he.Bc()}",
            SqlTypeId.Time => $"{gi.he.eK()}{scale}{gi.he.Bc()}",
            SqlTypeId.DateTime2 => $"{gi.he.ek()}{scale}{gi.he.Bc()}",
            SqlTypeId.DateTimeOffset => $"{gi.he.eL()}{scale}{gi.he.Bc()}",
            SqlTypeId.Float => precision <= 0 || precision > 24
                ? gi.he.el()
                : $"{gi.he.eM()}{precision}{gi.he.Bc()}",
            SqlTypeId.Timestamp => gi.he.em(),
            SqlTypeId.UniqueIdentifier => gi.he.eN(),
            SqlTypeId.SqlVariant => gi.he.en(),
            SqlTypeId.SmallDateTime => gi.he.eO(),
            SqlTypeId.SmallMoney => gi.he.eo(),
            SqlTypeId.Udt => userTypeId switch
            {
                128 => gi.he.eP(),
                129 => gi.he.ep(),
                130 => gi.he.eQ(),
                _ => gi.he.eq(),
            },
            _ => t.ToString().ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Reads the low byte as the type id, byte 1 as b1, byte 2 as b2, and bytes 1 and 2 together as
    /// a 16-bit length.
    /// </summary>
    public static (SqlTypeId Type, short MaxLength, byte Precision, byte Scale) FromTi(int ti)
    {
        var type = (SqlTypeId)(ti & 0xFF);
        int b1 = (ti >> 8) & 0xFF;
        int b2 = (ti >> 16) & 0xFF;
        int len = (ti >> 8) & 0xFFFF;
        return type switch
        {
            SqlTypeId.Decimal or SqlTypeId.Numeric => (type, (short)DecimalBytes(b1), (byte)b1, (byte)b2),
            SqlTypeId.Time => (type, (short)TimeBytes(b1), (byte)0, (byte)b1),
            SqlTypeId.DateTime2 => (type, (short)(TimeBytes(b1) + 3), (byte)0, (byte)b1),
            SqlTypeId.DateTimeOffset => (type, (short)(TimeBytes(b1) + 5), (byte)0, (byte)b1),
            SqlTypeId.VarBinary or SqlTypeId.VarChar or SqlTypeId.NVarChar
                => (type, (short)(len == 0 ? -1 : len), (byte)0, (byte)0),
            SqlTypeId.Image or SqlTypeId.Text or SqlTypeId.NText or SqlTypeId.Binary
                or SqlTypeId.Char or SqlTypeId.NChar => (type, (short)len, (byte)0, (byte)0),
            SqlTypeId.TinyInt or SqlTypeId.Bit => (type, (short)1, (byte)0, (byte)0),
            SqlTypeId.SmallInt => (type, (short)2, (byte)0, (byte)0),
            SqlTypeId.Int or SqlTypeId.SmallDateTime or SqlTypeId.Real or SqlTypeId.SmallMoney
                => (type, (short)4, (byte)0, (byte)0),
            SqlTypeId.Date => (type, (short)3, (byte)0, (byte)0),
            SqlTypeId.SqlVariant => (type, (short)8016, (byte)0, (byte)0),
            SqlTypeId.UniqueIdentifier => (type, (short)16, (byte)0, (byte)0),
            SqlTypeId.Money => (type, (short)8, (byte)19, (byte)4),
            _ => (type, (short)8, (byte)0, (byte)0),
        };
    }

    /// <summary>
    /// Scale 0 to 2 takes 3 bytes, 3 to 4 takes 4, and anything above 4 takes 5.
    /// </summary>
    public static int TimeBytes(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

    /// <summary>
    /// Precision up to 9 takes 5 bytes, up to 19 takes 9, up to 28 takes 13, and anything above
    /// that takes 17.
    /// </summary>
    public static int DecimalBytes(int precision) =>
        precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;
}
