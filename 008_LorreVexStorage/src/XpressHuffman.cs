namespace LorreVex.Storage;

/// <summary>
/// Decoder for one block of the [MS-XCA] LZ77+Huffman (XPRESS Huffman) format: a 256-byte table
/// of 512 4-bit code lengths, then a bit stream of 16-bit little-endian words read from the most
/// significant bit. It also serves as the chunk detector that is tried at arbitrary offsets, so
/// it is strict and never throws.
/// </summary>
internal static class XpressHuffman
{
    private const int TableBits = 15;
    private const int TableSize = 1 << TableBits;
    private const int Symbols = 512;

    /// <summary>Decodes <paramref name="input"/> into exactly <paramref name="output"/>.Length bytes
    /// (at most one 64 KiB block). <paramref name="table"/> is scratch for the 15-bit lookup table
    /// and must hold 0x8000 entries. False on an invalid code-length set, a match before the start
    /// or past the end of the output, or input that runs out.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> input, Span<byte> output, ushort[] table)
    {
        if (input.Length < 256 + 4 || output.Length > 65536 || table == null || table.Length < TableSize)
            return false;
        if (!BuildTable(input[..256], table))
            return false;

        int pos = 256;
        uint bits = (uint)(ReadWord(input, pos) << 16 | ReadWord(input, pos + 2));
        pos += 4;
        // Bits in the window beyond the 16 that are always kept, and bits at the bottom of the
        // window that lie past the end of the input (read as zeros).
        int extra = 16;
        int missing = 0;
        int outPos = 0;

        while (outPos < output.Length)
        {
            int symbol = table[bits >> (32 - TableBits)];
            int length = CodeLength(input, symbol);
            if (!Consume(input, ref pos, ref bits, ref extra, ref missing, length))
                return false;

            if (symbol < 256)
            {
                output[outPos++] = (byte)symbol;
                continue;
            }

            symbol -= 256;
            int matchLength = symbol & 15;
            int offsetBits = symbol >> 4;
            if (matchLength == 15)
            {
                // Extra length bytes come after the words read so far, so none may be missing.
                if (missing > 0 || pos >= input.Length)
                    return false;
                matchLength = input[pos++];
                if (matchLength == 255)
                {
                    if (pos + 2 > input.Length)
                        return false;
                    matchLength = ReadWord(input, pos);
                    pos += 2;
                    if (matchLength < 15)
                        return false;
                    matchLength -= 15;
                }
                matchLength += 15;
            }
            matchLength += 3;

            int offset = 1 << offsetBits;
            if (offsetBits > 0)
            {
                offset += (int)(bits >> (32 - offsetBits));
                if (!Consume(input, ref pos, ref bits, ref extra, ref missing, offsetBits))
                    return false;
            }

            if (offset > outPos || matchLength > output.Length - outPos)
                return false;
            for (int end = outPos + matchLength; outPos < end; outPos++)
                output[outPos] = output[outPos - offset];
        }

        // Every bit used must have come from the input, not from the zeros read past its end.
        return 16 + extra >= missing;
    }

    /// <summary>Fills the lookup table with the canonical codes (ordered by length, then symbol);
    /// false unless the lengths make a complete prefix code.</summary>
    private static bool BuildTable(ReadOnlySpan<byte> lengths, ushort[] table)
    {
        Span<int> count = stackalloc int[16];
        for (int s = 0; s < Symbols; s++)
            count[CodeLength(lengths, s)]++;

        // Each code of length L covers 2^(15 - L) table entries; together they must cover all.
        Span<int> next = stackalloc int[16];
        int filled = 0;
        for (int len = 1; len <= TableBits; len++)
        {
            next[len] = filled;
            filled += count[len] << (TableBits - len);
            if (filled > TableSize)
                return false;
        }
        if (filled != TableSize)
            return false;

        for (int s = 0; s < Symbols; s++)
        {
            int len = CodeLength(lengths, s);
            if (len == 0)
                continue;
            int from = next[len];
            next[len] = from + (1 << (TableBits - len));
            table.AsSpan(from, 1 << (TableBits - len)).Fill((ushort)s);
        }

        return true;
    }

    private static int CodeLength(ReadOnlySpan<byte> input, int symbol)
        => (input[symbol >> 1] >> ((symbol & 1) * 4)) & 15;

    private static int ReadWord(ReadOnlySpan<byte> input, int pos)
        => input[pos] | input[pos + 1] << 8;

    /// <summary>Drops <paramref name="count"/> bits (at most 16) from the window and refills it
    /// with the next word when fewer than 16 remain. Past the end of the input the word reads as
    /// zeros; false once bits beyond the input would have to be used.</summary>
    private static bool Consume(ReadOnlySpan<byte> input, ref int pos, ref uint bits, ref int extra, ref int missing, int count)
    {
        bits <<= count;
        extra -= count;
        if (extra >= 0)
            return true;

        if (16 + extra < missing)
            return false;
        if (pos + 2 <= input.Length)
        {
            bits |= (uint)ReadWord(input, pos) << -extra;
            pos += 2;
        }
        else
        {
            missing += 16;
        }
        extra += 16;
        return true;
    }
}
