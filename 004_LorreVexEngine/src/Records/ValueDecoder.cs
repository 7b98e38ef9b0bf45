/*
 * Turns the raw body bytes of a column value into .NET objects. FixedSize tells a caller how many
 * bytes a fixed-width type takes, and Decode switches on the type tag, handing datetime, date,
 * time and sql_variant bodies to the helper methods below. VariantOf reads an inner type tag and
 * that type's properties, then calls back into Decode or DecimalOf for the value itself. All
 * multi-byte integers are read little-endian. Components outside their range throw FormatException
 * instead of producing a value.
 */
using System.Buffers.Binary;
using System.Text;
using LorreVex.Engine.Catalog;

namespace LorreVex.Engine.Records;

/// <summary>Decodes SQL values from row bytes.</summary>
public static partial class ValueDecoder
{
    /// <summary>The fixed size in bytes of a type's body, or <c>-1</c> for a type without a fixed size.</summary>
    public static int FixedSize(SqlTypeId t, short maxLength, byte precision, byte scale) => t switch
    {
        SqlTypeId.TinyInt => 1,
        SqlTypeId.SmallInt => 2,
        SqlTypeId.Int or SqlTypeId.SmallDateTime or SqlTypeId.Real or SqlTypeId.SmallMoney => 4,
        SqlTypeId.Money or SqlTypeId.DateTime or SqlTypeId.Float or SqlTypeId.BigInt or SqlTypeId.Timestamp => 8,
        SqlTypeId.Bit => 1,
        SqlTypeId.Date => 3,
        SqlTypeId.Time => SqlTypes.TimeBytes(scale),
        SqlTypeId.DateTime2 => SqlTypes.TimeBytes(scale) + 3,
        SqlTypeId.DateTimeOffset => SqlTypes.TimeBytes(scale) + 5,
        SqlTypeId.Decimal or SqlTypeId.Numeric => SqlTypes.DecimalBytes(precision),
        SqlTypeId.UniqueIdentifier => 16,
        SqlTypeId.Binary or SqlTypeId.Char or SqlTypeId.NChar => maxLength,
        _ => -1,
    };

    /// <summary>
    /// Decodes one non-null body. <paramref name="bitPosition"/> is the bit position of a Bit value within its byte.
    /// </summary>
    public static object? Decode(SqlTypeId t, ReadOnlySpan<byte> b, byte precision, byte scale, int collationId, int bitPosition = 0)
    {
        switch (t)
        {
            case SqlTypeId.TinyInt:
                return b[0];
            case SqlTypeId.SmallInt:
                return BinaryPrimitives.ReadInt16LittleEndian(b);
            case SqlTypeId.Int:
                return BinaryPrimitives.ReadInt32LittleEndian(b);
            case SqlTypeId.BigInt:
                return BinaryPrimitives.ReadInt64LittleEndian(b);
            case SqlTypeId.Bit:
                // Shift binds tighter than the mask, so this tests one bit; byte 0b0000_0100 with
                // bitPosition 2 gives true.
                return (b[0] >> bitPosition & 1) == 1;
            case SqlTypeId.Real:
                return BinaryPrimitives.ReadSingleLittleEndian(b);
            case SqlTypeId.Float:
                return BinaryPrimitives.ReadDoubleLittleEndian(b);
            case SqlTypeId.Money:
                // The stored integer counts ten-thousandths of a unit, so a raw 123456 becomes
                // 12.3456.
                return new decimal(BinaryPrimitives.ReadInt64LittleEndian(b)) / 10_000m;
            case SqlTypeId.SmallMoney:
                return BinaryPrimitives.ReadInt32LittleEndian(b) / 10_000m;
            case SqlTypeId.DateTime:
                return DateTimeOf(b);
            case SqlTypeId.SmallDateTime:
            {
                // An unsigned 16-bit minutes-past-midnight, then 16-bit days since 1900.
                int minutes = BinaryPrimitives.ReadUInt16LittleEndian(b);
                int days = BinaryPrimitives.ReadUInt16LittleEndian(b[2..]);
                // A day has 1440 minutes, so a larger count would spill silently into the next
                // day.
                if (minutes >= 1440)
                {
                    throw new FormatException("A smalldatetime is outside its range.");
                }

                return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes);
            }
            case SqlTypeId.Date:
                return DateOf(b);
            case SqlTypeId.Time:
                return TimeOf(b, scale);
            case SqlTypeId.DateTime2:
                // The time units come first in the body, and the three date bytes follow at offset
                // TimeBytes(scale).
                return DateOf(b[SqlTypes.TimeBytes(scale)..]).Add(TimeOf(b, scale));
            case SqlTypeId.DateTimeOffset:
            {
                // The UTC instant becomes a local time with its offset.
                int n = SqlTypes.TimeBytes(scale);
                DateTime utc = DateOf(b[n..]).Add(TimeOf(b, scale));
                // The offset is a signed minute count after the three date bytes; ±840 minutes is
                // ±14 hours.
                short offsetMinutes = BinaryPrimitives.ReadInt16LittleEndian(b[(n + 3)..]);
                if (offsetMinutes is < -840 or > 840)
                {
                    throw new FormatException("A datetimeoffset has an out-of-range time-zone offset.");
                }

                TimeSpan offset = TimeSpan.FromMinutes(offsetMinutes);
                // Adding the offset to the UTC instant gives the local clock time; the Unspecified
                // kind lets the DateTimeOffset constructor accept any offset, which a Utc kind
                // with a non-zero offset would not.
                return new DateTimeOffset(DateTime.SpecifyKind(utc + offset, DateTimeKind.Unspecified), offset);
            }
            case SqlTypeId.Decimal or SqlTypeId.Numeric:
                return DecimalOf(b, scale);
            case SqlTypeId.UniqueIdentifier:
                // The Guid constructor takes the first 16 bytes in its own layout, with the first
                // three groups little-endian.
                return new Guid(b[..16]);
            case SqlTypeId.Text or SqlTypeId.VarChar or SqlTypeId.Char:
                // Single-byte text is decoded with the encoding that belongs to the value's
                // collation.
                return Collations.EncodingFor(collationId).GetString(b);
            case SqlTypeId.NText or SqlTypeId.NVarChar or SqlTypeId.NChar:
                // UTF-16 uses two bytes per code unit, so an odd length cannot be a whole string.
                if (b.Length % 2 != 0)
                {
                    throw new FormatException("A UTF-16 value has an odd number of bytes.");
                }

                return Encoding.Unicode.GetString(b);
            case SqlTypeId.Image or SqlTypeId.VarBinary or SqlTypeId.Binary or SqlTypeId.Timestamp or SqlTypeId.Udt:
                return b.ToArray();
            case SqlTypeId.Xml:
                return new BinaryXmlValue(b.ToArray());
            case SqlTypeId.SqlVariant:
                return VariantOf(b);
            default:
                throw new NotSupportedException($"The type {t} has no value decoding.");
        }
    }

    /// <summary>Decodes a <c>datetime</c> body: 4 bytes of 1/300-second ticks since midnight, then 4 bytes of days since 1900.</summary>
    /// <exception cref="FormatException">The components are outside the ranges 1753-01-01..9999-12-31 and 0..25919999.</exception>
    public static DateTime DateTimeOf(ReadOnlySpan<byte> b)
    {
        int ticks = BinaryPrimitives.ReadInt32LittleEndian(b);
        int days = BinaryPrimitives.ReadInt32LittleEndian(b[4..]);
        // 25,919,999 is one less than 86,400 seconds × 300 ticks, so the time must lie within one
        // day.
        if (days is < -53_690 or > 2_958_463 || ticks is < 0 or > 25_919_999)
        {
            throw new FormatException("A datetime is outside its range.");
        }

        // 10/3 milliseconds per tick is not exact, so the conversion rounds to the nearest millisecond, midpoints away from zero.
        long milliseconds = (long)Math.Round(ticks * 10m / 3m, MidpointRounding.AwayFromZero);
        // For example, tick 1 gives 3 ms, tick 2 gives 7 ms (6.667 rounded), and 300 ticks give
        // exactly 1000 ms.
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(milliseconds);
    }

    /// <summary>Decodes a <c>date</c> body of three little-endian bytes (days since 0001-01-01).</summary>
    public static DateTime DateOf(ReadOnlySpan<byte> b)
    {
        // Three little-endian bytes hold up to 16,777,215; for example, bytes 01 00 00 give
        // 0001-01-02. Counts above 3,652,058 would pass 9999-12-31 and are rejected.
        int days = b[0] | b[1] << 8 | b[2] << 16;
        if (days > 3_652_058)
        {
            throw new FormatException("A date is outside its range.");
        }

        return DateTime.MinValue.AddDays(days);
    }

    /// <summary>Decodes a <c>time</c> body: the bytes are the little-endian count of units of 10^-scale seconds.</summary>
    public static TimeSpan TimeOf(ReadOnlySpan<byte> b, int scale)
    {
        int n = SqlTypes.TimeBytes(scale);
        ulong interval = 0;
        // Walking from the last byte to the first builds the little-endian integer most
        // significant byte first.
        for (int i = n - 1; i >= 0; i--)
        {
            interval = interval << 8 | b[i];
        }

        // TimeSpan ticks are 10^-7 seconds, so each stored unit is 10^(7-scale) ticks; at scale 3,
        // an interval of 1500 gives 15,000,000 ticks, or 1.5 seconds.
        long ticks = (long)interval * (long)Math.Pow(10, 7 - scale);
        // 864,000,000,000 ticks is 24 hours. A negative value can only come from the ulong-to-long
        // cast or the multiplication wrapping.
        if (ticks is < 0 or >= 864_000_000_000L)
        {
            throw new FormatException("A time is outside its range.");
        }

        return new TimeSpan(ticks);
    }

    /// <summary>Decodes a <c>sql_variant</c> body — the underlying type tag, the discriminator, and the value.</summary>
    public static SqlVariantValue VariantOf(ReadOnlySpan<byte> b)
    {
        // The first byte is the inner type tag, and the type properties begin at offset 2.
        if (b.Length < 2)
        {
            throw new FormatException("A sql_variant body has fewer than two bytes.");
        }

        var id = (SqlTypeId)b[0];
        // The property length depends on the inner type: precision and scale for decimals, a
        // two-byte maximum length and four-byte collation for text, a two-byte maximum length for
        // binary, one scale byte for time types, and none for the rest.
        int propLen = id switch
        {
            SqlTypeId.Decimal or SqlTypeId.Numeric => 2,
            SqlTypeId.VarChar or SqlTypeId.Char or SqlTypeId.NVarChar or SqlTypeId.NChar => 6,
            SqlTypeId.VarBinary or SqlTypeId.Binary => 2,
            SqlTypeId.Time or SqlTypeId.DateTime2 or SqlTypeId.DateTimeOffset => 1,
            _ => 0,
        };

        // Without this check, Slice would throw ArgumentOutOfRangeException instead of a
        // FormatException.
        if (b.Length < 2 + propLen)
        {
            throw new FormatException("A sql_variant body is missing its discriminator.");
        }

        ReadOnlySpan<byte> props = b.Slice(2, propLen);
        ReadOnlySpan<byte> value = b[(2 + propLen)..];

        byte precision = 0, scale = 0;
        short maxLength = 0;
        int collationId = 0;
        // Types with no properties keep the zero defaults, which Decode ignores for them.
        switch (id)
        {
            case SqlTypeId.Decimal or SqlTypeId.Numeric:
                precision = props[0];
                scale = props[1];
                break;
            case SqlTypeId.VarChar or SqlTypeId.Char or SqlTypeId.NVarChar or SqlTypeId.NChar:
                maxLength = BinaryPrimitives.ReadInt16LittleEndian(props);
                collationId = BinaryPrimitives.ReadInt32LittleEndian(props[2..]);
                break;
            case SqlTypeId.VarBinary or SqlTypeId.Binary:
                maxLength = BinaryPrimitives.ReadInt16LittleEndian(props);
                break;
            case SqlTypeId.Time or SqlTypeId.DateTime2 or SqlTypeId.DateTimeOffset:
                scale = props[0];
                break;
        }

        object? v = id is SqlTypeId.Decimal or SqlTypeId.Numeric
            ? DecimalOf(value, scale)
            : Decode(id, value, precision, scale, collationId);
        // The inner type and its properties are returned with the value, so callers can tell, for
        // example, a varchar from an nvarchar holding the same text.
        return new SqlVariantValue(id, v, precision, scale, maxLength);
    }
}
