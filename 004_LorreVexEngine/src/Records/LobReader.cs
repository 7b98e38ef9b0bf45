/*
 * Reassembles large-object values from a row's in-row root or a 16-byte text pointer by following
 * row IDs to fragment records on other pages. ReadPage reads one fragment and dispatches on its
 * fragment type: data fragments are appended to a shared MemoryStream, and root fragments recurse
 * through Links, which checks each child against cumulative lengths. Recursion depth is capped,
 * and the first problem found stops reading. The bytes gathered up to that point are always
 * returned together with the problem text.
 */
namespace LorreVex.Engine.Records;

using System.Buffers.Binary;
using LorreVex.Engine.Pages;

/// <summary>
/// Ergebnis einer LOB-/Overflow-/TEXTPTR-Rekonstruktion: immer die Teil-Rekonstruktion
/// + Befund bei Ausfällen.
/// </summary>
public sealed record LobResult(byte[] Data, bool Complete, string? Problem)
{
    /// <summary>
    /// Data is null here, while every other result carries at least an empty array, so callers must
    /// check Data before using it.
    /// </summary>
    public static LobResult Fail(string why) => new(null!, false, why);
}

/// <summary>
/// LOB-Löser: in-row LOB-Root, Data-Overflow-Page,
/// System-Fragmentdaten und TEXTPTR-Aufruflösung.
/// </summary>
public sealed class LobReader
{
    private const int PageSize = 8192;
    private const int HeaderSize = 96;
    private const int MaxChainDepth = 8;
    private readonly Func<PageId, byte[]?> _read;
    private readonly long _maxBytes;

    /// <summary>
    /// The default limit is 2 GiB (2^31 bytes); any link whose cumulative length exceeds it stops
    /// reconstruction.
    /// </summary>
    public LobReader(SqlDatabase db, long maxBytes = 2_147_483_648L)
    {
        // Each page read gets its own buffer, because a caller may hold on to the previous page
        // while reading the next one.
        _read = p => { var b = new byte[PageSize]; return db.TryReadPage(p, b) ? b : null; };
        _maxBytes = maxBytes;
    }
    public LobReader(Func<PageId, byte[]?> readPage, long maxBytes = 2_147_483_648L)
    { _read = readPage; _maxBytes = maxBytes; }

    /// <summary>In-row LOB-Root (Typ 2/4): 12 Bytes Kopf (Anzahl in Byte 2), dann Einträge ×12:
    /// [len:4][RowId:8].</summary>
    public LobResult ReadInRowRoot(ReadOnlySpan<byte> root)
    {
        // The root needs its 12-byte head, at least one 12-byte entry, a whole number of entries,
        // and a type byte of 2 or 4; for example, length 36 holds two entries.
        if (root.Length < 24 || (root.Length - 12) % 12 != 0 || (root[0] is not (2 or 4)))
            return LobResult.Fail(Strings.bf() + root.Length + Strings.bG() + (root.Length > 0 ? root[0] : -1) + Strings.Bc());
        // This count is passed to Links as the level: zero means the children are data fragments
        // read to an exact size, and any other value means each child is read in full.
        int cnt = root[2];
        var links = new List<(long Len, RowId Rid)>();
        for (int i = 12; i + 12 <= root.Length; i += 12)
            links.Add((BinaryPrimitives.ReadUInt32LittleEndian(root[i..]), ReadRowId(root, i + 4)));
        return Links(links, cnt, 0);
    }

    /// <summary>TEXTPTR (16 Bytes): [TimeStamp:8][Root-RID:8].</summary>
    public LobResult ReadTextPointer(ReadOnlySpan<byte> ptr)
    {
        if (ptr.Length != 16) return LobResult.Fail(Strings.bg() + ptr.Length + Strings.bH());
        var rid = ReadRowId(ptr, 8);
        var ms = new MemoryStream();
        var prob = ReadPage(rid, ms, -1, 0);
        // The text pointer's first 8 bytes are not read; only the root row ID is followed, with no
        // expected size.
        return new LobResult(ms.ToArray(), prob == null, prob);
    }

    /// <summary>
    /// Link lengths are cumulative offsets, not sizes: entries with lengths 100 and 250 read 100
    /// bytes and then 150 bytes.
    /// </summary>
    private LobResult Links(List<(long Len, RowId Rid)> links, int cnt, int depth)
    {
        var ms = new MemoryStream();
        long soFar = 0; string? prob = null;
        foreach (var (len, rid) in links)
        {
            long add = len - soFar;
            // A length smaller than the one before it, or larger than the configured limit, stops
            // reading before any page for that link is fetched.
            if (add < 0 || len > _maxBytes)
            {
                prob = Strings.bh(); break;
            }
            int before = (int)ms.Length;
            string? p = ReadPage(rid, ms, cnt == 0 ? add : -1, depth + 1);
            if (p != null) { prob = p; break; }
            // Each child must add exactly the bytes its cumulative length promises; a shortfall or
            // excess is reported with the actual and expected counts.
            if (ms.Length - before != add)
            {
                prob = Strings.bI() + rid + Strings.bi() + (ms.Length - before) + Strings.bJ() + add; break;
            }
            soFar = len;
        }
        return new LobResult(ms.ToArray(), prob == null, prob);
    }

    /// <summary>Fragment lesen; Root-Records rekursiv auflösen.</summary>
    private string? ReadPage(RowId rid, MemoryStream ms, long want, int depth)
    {
        // Depth rises by one for each root level; ReadInRowRoot starts at 0, so at most eight
        // nested fragment levels are followed.
        if (depth > MaxChainDepth) return Strings.bj();
        var page = _read(rid.PageId);
        if (page == null)
            return Strings.bK() + rid.FileId + Strings.bk() + rid.Page + Strings.bL();
        var hdr = PageHeader.Parse(page);
        if (hdr.Type is not (PageType.Data or PageType.LobData or PageType.System)
            || hdr.PageNumber != rid.Page)
            return Strings.bK() + rid.FileId + Strings.bk() + rid.Page + Strings.bl();
        int s = rid.Slot;
        if (s >= hdr.SlotCount) return Strings.bM() + s + Strings.bm() + rid.FileId + Strings.bk() + rid.Page;
        int off = SlotArray.Offset(page, s);
        // Each fragment record has a fixed 14-byte head; bytes 2–3 hold its length and bytes 12–13
        // its fragment type.
        if (off < HeaderSize || off + 14 > PageSize) return Strings.bN() + rid.FileId + Strings.bk() + rid.Page;
        int len = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(off + 2));
        if (len < 14 || off + len > PageSize) return Strings.bn() + rid.FileId + Strings.bk() + rid.Page;
        var rec = page.AsSpan(off, len);
        int fragmentType = BinaryPrimitives.ReadUInt16LittleEndian(rec[12..]);
        switch (fragmentType)
        {
            case 3: // Text/Blob-Fragment: ab Byte 14
                // With an expected size, the fragment must hold at least that many payload bytes,
                // and only that many are copied; any extra bytes are ignored.
                if (want >= 0 && len - 14 < want)
                    return Strings.bO() + rid;
                ms.Write(rec.Slice(14, want >= 0 ? (int)want : len - 14));
                return null;
            case 0: // Länge bei Byte 14, Payload ab 20
                int cbVar = BinaryPrimitives.ReadUInt16LittleEndian(rec[14..]);
                if (20 + cbVar > len) return Strings.bo() + rid;
                ms.Write(rec.Slice(20, cbVar));
                return null;
            case 2:  // Root: Einträge ×16 ab Byte 20, [len:8][RowId:8]
            case 5:  // Root: Einträge ×12 ab Byte 24, [len:4][RowId:8]
                // Bytes 16–17 give the number of child links and bytes 18–19 the level, which is
                // passed on as the count for the next Links call.
                int linkCount = BinaryPrimitives.ReadUInt16LittleEndian(rec[16..]);
                int level = BinaryPrimitives.ReadUInt16LittleEndian(rec[18..]);
                int baseOff = fragmentType == 5 ? 24 : 20, stride = fragmentType == 5 ? 12 : 16;
                if (linkCount <= 0 || baseOff + linkCount * stride > len)
                    return Strings.bP() + rid;
                var sub = new List<(long, RowId)>(linkCount);
                for (int i = 0; i < linkCount; i++)
                {
                    int o = baseOff + i * stride;
                    long linkLength = fragmentType == 5 ? BinaryPrimitives.ReadUInt32LittleEndian(rec[o..]) : BinaryPrimitives.ReadInt64LittleEndian(rec[o..]);
                    sub.Add((linkLength, ReadRowId(rec, o + (fragmentType == 5 ? 4 : 8))));
                }
                var r = Links(sub, level, depth);
                // Partial data from a failed subtree is still appended, so the caller keeps
                // everything read before the failure.
                if (r.Data != null) ms.Write(r.Data);
                return r.Problem;
            default:
                return Strings.bp() + fragmentType + Strings.bQ() + rid;
        }
    }

    private static RowId ReadRowId(ReadOnlySpan<byte> b, int off) => RowId.Read(b, off);
}
