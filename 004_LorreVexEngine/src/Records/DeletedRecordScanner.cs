/*
 * Recovers deleted rows of one allocation unit by matching a known column layout against its raw
 * data pages. Each leaf data page is read into one reused buffer and its slot array is walked
 * first: ghost records and rows on deallocated pages become residue, and every other matching row
 * is recorded as a live key. The byte ranges of parsed slot records are then excluded, and the
 * remaining gaps are scanned byte by byte for plausible record headers. Finally residue that
 * duplicates a live row or an earlier candidate is dropped, and the counters in the stats object
 * are updated along the way.
 */
using LorreVex.Core;
using LorreVex.Engine.Allocation;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Pages;
using LorreVex.Engine.Reference;

namespace LorreVex.Engine.Records;

/// <summary>
/// Slack recovery – bekannte Schema-Layouts gegen rohe Seiten matchen.
/// Source A (confidential): Ghost-Records + Reste deallocierter Seiten.
/// Source B (je nach Plausibilität bewertet): Slack in den Lücken zwischen belegten Records.
/// </summary>
public sealed class DeletedRecordScanner
{
    private const int PageSize = 8192;
    private const int HeaderSize = 96;

    private readonly SqlDatabase _db;
    private readonly TableReader _tbl;
    private readonly AllocationIndex _alloc;

    public DeletedRecordScanner(SqlDatabase db)
    {
        _db = db;
        _alloc = new AllocationIndex(db);
        _tbl = new TableReader(db, _alloc);
    }

    /// <summary>Liefert Recovered-Rows (dedupliziert gegen Live-Key-Index).</summary>
    public List<DeletedRecord> Scan(long auid, List<PhysicalColumn> layout,
        List<OutputColumn> cols, DeletedScanStats stats, CancellationToken ct = default)
    {
        var result = new List<DeletedRecord>();
        // Keys of rows still present in slots; residue is only filtered against them after every
        // page has been read, so a copy found before its live row is still removed.
        var live = new HashSet<string>();
        var residue = new List<DeletedRecord>();
        // One buffer serves all pages, so every value taken from it must be decoded before the
        // next page is read.
        var page = new byte[PageSize];

        foreach (var pid in _db.PagesOf(auid))
        {
            ct.ThrowIfCancellationRequested();
            if (!_db.TryReadPage(pid, page)) continue;
            var h = PageHeader.Parse(page);
            // Only leaf-level data pages whose header names this same allocation unit are
            // examined, so pages listed for the unit but owned by another are ignored.
            if (h.Type != PageType.Data || h.Level != 0 || h.AllocationUnitId != auid) continue;

            var state = _db.FileById(pid.FileId)?.StateOf(pid.Page);
            // Pages with a checksum error or torn write are still scanned, because their bytes can
            // hold usable records; any other state skips the page.
            if (state is not PageState.Valid
                and not PageState.ChecksumError and not PageState.TornWrite) continue;

            stats.PagesScanned++;
            // deallocierte Seite ⇒ jeder Treffer = Residuum
            bool? allocated = _alloc.IsAllocated(pid);

            var usedRanges = new List<(int, int)>();
            // Each slot entry takes two bytes at the page end; with 10 slots the slot array starts
            // at 8192 − 20 = 8172, and records may not extend past holeEnd.
            int slotArrayStart = PageSize - 2 * h.SlotCount;
            int holeEnd = Math.Min(h.FreeData, slotArrayStart);

            // (a) Records aus dem Slot-Array: Ghost-Records und Zeilen deallocierter Seiten sind Residuen,
            // alle übrigen passenden Zeilen gelten als live.
            for (int s = 0; s < h.SlotCount; s++)
            {
                int off = SlotArray.Offset(page, s);
                // A zero offset marks an empty slot.
                if (off == 0) continue;
                var rec = RecordReader.TryParse(page, off, holeEnd);
                if (rec == null) continue;
                // The range is recorded even when the record later fails to match the layout, so
                // the gap scan never re-reads bytes belonging to a slot record.
                usedRanges.Add((off, off + rec.Length));

                if (rec.Kind is not (RecordKind.ForwardingStub or RecordKind.Index
                    or RecordKind.BlobFragment or RecordKind.GhostIndex))
                {
                    if (_tbl.Fits(page, rec, layout, cols, skipLobs: true) is { } tf)
                    {
                        // The key is built from decoded values, not raw bytes, so it can be
                        // compared with residue from other pages and sources.
                        string key = Key(tf.Values);
                        var rid = new RowId(pid.FileId, pid.Page, s);
                        if (rec.IsGhost)
                        {
                            stats.GhostRecords++;
                            residue.Add(new DeletedRecord(Recovered(tf, rid, Confidence.Confidential, RowOrigin.GhostRecord),
                                DeletedSource.GhostRecord, Strings.bb()));
                        }
                        else if (allocated == false)
                        {
                            stats.DeallocatedPageRows++;
                            residue.Add(new DeletedRecord(Recovered(tf, rid, Confidence.Confidential, RowOrigin.DeallocatedPage),
                                DeletedSource.DeallocatedPage, Strings.bC()));
                        }
                        else live.Add(key);
                    }
                }
            }

            // (b) Source B: Slack in den Lücken zwischen belegten Records
            usedRanges.Sort();
            // Gaps run from the end of the page header to the start of the slot array; bytes
            // between slot records are where overwritten or moved rows may linger.
            foreach (var (lo, hi) in Gaps(usedRanges, HeaderSize, slotArrayStart))
            {
                for (int q = lo; q + 9 <= hi; q++)
                {
                    byte b = page[q];
                    // A candidate status byte must have at least one of bits 4–5 set and bits 0
                    // and 7 clear; bits 1–3 then give the record kind.
                    if ((b & 0x30) == 0 || (b & 0x81) != 0) continue;   // Statusbyte plausibel?
                    var kind = (RecordKind)((b >> 1) & 7);
                    if (kind is not (RecordKind.PrimaryData or RecordKind.SecondaryData or RecordKind.GhostData))
                        continue;
                    var rec = RecordReader.TryParse(page, q, hi);
                    if (rec == null) continue;
                    if (_tbl.Fits(page, rec, layout, cols, skipLobs: true) is not { } tf)
                    {
                        stats.Rejected++;
                        continue;
                    }
                    // A candidate whose every column decoded as None, Ok or LockFlag keeps the
                    // higher confidence; any other state lowers it to Editorial.
                    bool plausible = tf.States.All(s => s is ValueState.None or ValueState.Ok or ValueState.LockFlag);
                    stats.FreeSpaceCandidates++;
                    // Slot −1 marks a row with no slot entry; its byte offset is appended to the
                    // description instead.
                    var rid = new RowId(pid.FileId, pid.Page, -1);
                    residue.Add(new DeletedRecord(Recovered(tf, rid,
                        plausible ? Confidence.Confidential : Confidence.Editorial, RowOrigin.DeallocatedPage),
                        DeletedSource.FreeSpaceCandidate, Strings.bc() + q));
                    // Together with the loop's increment this moves q to the first byte after the
                    // matched record, so its inner bytes are not tested as headers.
                    q += rec.Length - 1;
                }
            }
        }

        // dedup gegen Live-Zeilen
        var dedup = new HashSet<string>();
        // Residue keeps the order in which it was found, so when two candidates share a key the
        // first one wins.
        foreach (var dr in residue)
        {
            string key = Key(dr.Row.Values);
            if (live.Contains(key)) { stats.ResidualCopiesOfLiveRows++; continue; }
            if (dedup.Add(key)) result.Add(dr);
        }
        return result;
    }

    private static RecoveredRow Recovered((object[] Values, ValueState[] States) r,
        RowId rid, Confidence c, RowOrigin o) =>
        new(r.Values, r.States, rid, c, o, null);

    /// <summary>
    /// Used ranges must be sorted by start. For used (96,120),(130,200) with from 96 and to 8172,
    /// this yields (120,130) and (200,8172); Math.Max keeps overlapping ranges from moving cur
    /// backwards.
    /// </summary>
    private static IEnumerable<(int, int)> Gaps(List<(int Start, int End)> used, int from, int to)
    {
        int cur = from;
        foreach (var (s, e) in used)
        {
            if (s > cur) yield return (cur, Math.Min(s, to));
            cur = Math.Max(cur, e);
        }
        if (cur < to) yield return (cur, to);
    }

    /// <summary>
    /// Values are formatted with the invariant culture and byte arrays as hex, so equal rows give
    /// equal keys whatever the current culture is.
    /// </summary>
    private static string Key(object[] values) =>
        string.Join(Strings.bD(), values.Select(v => v is null ? Strings.gD()
            : v is byte[] b ? Convert.ToHexString(b)
            : v is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString()));
}
