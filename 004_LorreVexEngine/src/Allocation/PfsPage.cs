/*
 * Parses a PFS page into one status byte per page for the interval it covers, then looks up a
 * page's entry by its offset from the interval start.
 */
using LorreVex.Engine.Pages;
using System;

namespace LorreVex.Engine.Allocation;

public sealed record PfsPage(long PageNumber, long IntervalStart, byte[] Bytes)
{

    public static PfsPage Parse(ReadOnlySpan<byte> page, long pageNumber)
    {
        var header = PageHeader.Parse(page);
        if (header.Type != PageType.Pfs)
        {
            return null;
        }

        // Page 1 covers the interval from page 0; any other PFS page's interval starts at its own
        // number.
        long start = pageNumber == 1 ? 0 : pageNumber;
        // The entry bytes follow the header at offset 100; the slice is copied, so the record
        // keeps no reference to the source buffer.
        var bytes = page.Slice(100, Pfs.Pages).ToArray();
        return new PfsPage(pageNumber, start, bytes);
    }

    public PfsEntry? For(long page)
    {
        long offset = page - IntervalStart;
        // Pages before the interval or past its last byte give null rather than throwing.
        if (offset < 0 || offset >= Bytes.Length)
        {
            return null;
        }

        return new PfsEntry(Bytes[offset]);
    }
}
