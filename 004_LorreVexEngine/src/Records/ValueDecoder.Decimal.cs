using System.Buffers.Binary;
using System.Numerics;

namespace LorreVex.Engine.Records;

public static partial class ValueDecoder
{
    /// <summary>
    /// A stored decimal: one sign byte (1 = positive), then the magnitude as a little-endian
    /// integer of 4, 8, 12 or 16 bytes, scaled by <paramref name="scale"/>. A value beyond
    /// <see cref="decimal"/> comes back as a <see cref="BigDecimalValue"/>.
    /// </summary>
    public static object DecimalOf(ReadOnlySpan<byte> b, byte scale)
    {
        if (b.Length is not (5 or 9 or 13 or 17) || b[0] > 1 || scale > 38)
            throw new FormatException("not a stored decimal of " + b.Length + " bytes");
        bool negative = b[0] == 0;
        var magnitude = new BigInteger(b[1..], isUnsigned: true, isBigEndian: false);
        if (b.Length <= 13 && scale <= 28)
        {
            int lo = (int)BinaryPrimitives.ReadUInt32LittleEndian(b[1..]);
            int mid = b.Length > 5 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(b[5..]) : 0;
            int hi = b.Length > 9 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(b[9..]) : 0;
            return new decimal(lo, mid, hi, negative, scale);
        }
        if (magnitude <= new BigInteger(decimal.MaxValue) && scale <= 28)
            return new decimal((int)(uint)(magnitude & uint.MaxValue), (int)(uint)((magnitude >> 32) & uint.MaxValue),
                (int)(uint)((magnitude >> 64) & uint.MaxValue), negative, scale);
        string digits = magnitude.ToString().PadLeft(scale + 1, '0');
        string text = scale == 0 ? digits : digits[..^scale] + "." + digits[^scale..];
        return new BigDecimalValue((negative && !magnitude.IsZero ? "-" : "") + text);
    }
}
