using LorreVex.Core;
using LorreVex.Engine.Allocation;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Pages;

namespace LorreVex.Engine.Records;

/// <summary>
/// Sweeps the data pages of a table, tells allocated rows from ghosts from deleted pages, resolves
/// LOBs, decodes every value, and keeps each row's identity and confidence.
///
/// Pages are taken by what their own headers say; the allocation maps tell live pages from
/// deallocated ones.
/// </summary>
public sealed class TableReader
{
  private readonly SqlDatabase _db;
  private readonly AllocationIndex _alloc;
  private readonly LobReader _lobs;

  public TableReader(SqlDatabase db, AllocationIndex? alloc = null)
  {
    _db = db;
    _alloc = alloc ?? new AllocationIndex(db);
    // The LOB reader is limited to 2 GiB, which is 2 × 1024³ bytes.
    _lobs = new LobReader(db, 2L * 1024 * 1024 * 1024);
  }

  /// <summary>What to print for each table column, including dropped ones worth labelling.</summary>
  public static List<OutputColumn> OutputColumns(SqlTable t, Rowset rs)
  {
    return t.Columns.OrderBy(c => c.ColumnId)
      .Select(c => new OutputColumn(c, rs.Columns.FirstOrDefault(p => p.RowsetColumnId == c.ColumnId && !p.IsDropped)))
      .Where(c => c.Physical != null || !c.Column.IsComputed) // computed columns do not exist in the record
      .ToList();
  }

  public IEnumerable<PageId> DataPages(long allocationUnitId)
  {
    return _db.PagesOf(allocationUnitId);
  }

  public IEnumerable<RecoveredRow> ReadRows(SqlTable table, Rowset rs, TableReadStats stats,
      bool includeDeleted = false, CancellationToken ct = default)
  {
    // Falls back to the rowset id when no in-row allocation unit is listed.
    long auid = rs.Unit(AllocationUnitType.InRow)?.Id ?? rs.RowsetId;
    return ReadRows(auid, OutputColumns(table, rs), stats, includeDeleted, ct);
  }

  public IEnumerable<RecoveredRow> ReadRows(long auid, List<OutputColumn> cols, TableReadStats stats,
      bool includeDeleted = false, CancellationToken ct = default)
  {
    // One 8 KB buffer is reused for every page, so each page is fully handled, and its rows
    // yielded, before the next read overwrites it.
    byte[] buf = new byte[Page.Size];
    foreach (PageId pid in DataPages(auid))
    {
      ct.ThrowIfCancellationRequested();
      if (!_db.TryReadPage(pid, buf))
      {
        stats.PagesUnreadable++;
        continue;
      }
      var h = PageHeader.Parse(buf);
      // Only leaf data pages of this allocation unit.
      if (h.Type != PageType.Data || h.Level != 0 || h.AllocationUnitId != auid)
        continue;

      DataFile? f = _db.FileById(pid.FileId);
      PageState st = f?.StateOf(pid.Page) ?? PageState.Unreadable;
      // Pages with checksum or torn-write damage are still read; every other state counts as
      // unreadable and is skipped.
      if (st is not (PageState.Healthy or PageState.ChecksumError or PageState.TornWrite))
      {
        stats.PagesUnreadable++;
        continue;
      }
      stats.DataPages++;
      if (st == PageState.ChecksumError) stats.PagesChecksumError++;
      bool? allocated = _alloc.IsAllocated(pid);
      // A null result means allocation is unknown; that page is treated like an allocated one for
      // row origin.
      if (allocated == false) stats.PagesDeallocated++;

      foreach (var row in ReadPage(buf, h, pid, cols, st, allocated, stats))
      {
        // Deleted rows are still decoded and counted in stats even when they are not returned.
        if (row.Origin == RowOrigin.Live || includeDeleted)
          yield return row;
      }
    }
  }

  /// <summary>Every readable record on one page.</summary>
  public IEnumerable<RecoveredRow> ReadPage(byte[] page, PageHeader h, PageId pid, List<OutputColumn> cols,
      PageState state, bool? allocated, TableReadStats stats)
  {
    // Rows can only sit between the page header and the slot array, which takes 2 bytes per slot
    // from the page end; e.g. 10 slots leave at most 8172 bytes, even if FreeData claims more.
    int region = Math.Min(h.FreeData, Page.Size - 2 * h.SlotCount);
    for (int i = 0; i < h.SlotCount; i++)
    {
      int off = SlotArray.Offset(page, i);
      // An offset of zero marks an empty slot, which is not counted as a record.
      if (off == 0) continue;          // unused slot, not a row
      stats.Records++;
      ParsedRecord? rec = RecordReader.TryParse(page, off, region);
      if (rec == null)
      {
        stats.RecordsInvalid++;
        continue;
      }

      // Versioned, forwarded and blob slots are reached through the primary record, which is not here.
      if (rec.Kind is RecordKind.VersionMain or RecordKind.Forwarded or RecordKind.ForwardingStub or RecordKind.Blob)
        continue;

      // Ghost takes precedence over deallocation, so a ghost record on a deallocated page is
      // counted as a ghost.
      RowOrigin origin = rec.IsGhost ? RowOrigin.Ghost : allocated == false ? RowOrigin.Deallocated : RowOrigin.Live;
      var decoded = DecodeRow(page, rec, cols, out string? problem);
      if (decoded == null)
      {
        stats.RecordsInvalid++;
        continue;
      }
      var (values, states) = decoded.Value;
      bool hasProblem = states.Any(s => s is ValueState.Undecodable or ValueState.LobUnreadable or ValueState.LobIncomplete);

      // Only live rows on a healthy page that the allocation maps confirm reach Confirmed; an
      // unknown allocation state (null) or a checksum or torn-write page caps a clean live row at
      // Probable.
      Confidence conf =
          origin != RowOrigin.Live ? Confidence.Possible :
          hasProblem ? Confidence.Partial :
          state == PageState.Healthy && allocated == true ? Confidence.Confirmed :
          Confidence.Probable;

      switch (origin)
      {
        case RowOrigin.Live: stats.RowsLive++; break;
        case RowOrigin.Ghost: stats.RowsGhost++; break;
        default: stats.RowsDeallocated++; break;
      }
      if (hasProblem) stats.RowsWithProblems++;
      if (states.Any(s => s == ValueState.LobUnreadable || s == ValueState.LobIncomplete))
        stats.LobFailures++;

      yield return new RecoveredRow(values, states, new RowId(pid.FileId, pid.Page, i), conf, origin, problem);
    }
  }

  /// <summary>
  /// Decodes a record against the columns of a rebuilt table. Variable-length columns are located by
  /// their position among the variable columns that are actually present, not by ordinary ordinal.
  /// </summary>
  public (object?[] Values, ValueState[] States)? DecodeRow(byte[] page, ParsedRecord rec,
      List<OutputColumn> cols, out string? problem, bool resolveLobs = true)
  {
    problem = null;
    var values = new object?[cols.Count];
    var states = new ValueState[cols.Count];

    // The fixed part the rebuilt columns need; a record far longer than that does not fit this table.
    int fixedNeed = 4;
    foreach (OutputColumn c in cols)
      if (c.Physical is { IsVariable: false } p)
        fixedNeed = Math.Max(fixedNeed, p.LeafOffset + Math.Max(1, ValueDecoder.FixedSize(p.TypeId, p.MaxLength, p.Precision, p.Scale)));
    // The 64-byte allowance lets slightly longer fixed parts through; anything beyond it is
    // rejected so that rows from another table sharing the page are not read as this one.
    if (rec.FixedEnd > fixedNeed + 64)
    {
      // More fixed data present than the rebuilt definition accounts for.
      problem = "physical record is longer than the rebuilt column list";
      return null;
    }

    for (int i = 0; i < cols.Count; i++)
    {
      OutputColumn oc = cols[i];
      PhysicalColumn? p = oc.Physical;
      if (p == null) { states[i] = ValueState.Missing; continue; }

      if (rec.HasNullBitmap && p.NullBit > 0 && rec.IsNull(page, p.NullBit))
      {
        states[i] = ValueState.Null;
        // A set null bit beyond the record's column count belongs to a column added after the row
        // was written, so only bits within that count contradict NOT NULL.
        if (!oc.Column.IsNullable && p.NullBit <= rec.ColumnCount)
        {
          problem = oc.Name + " is declared NOT NULL but its null bit is set";
          return null;
        }
        continue;
      }

      try
      {
        if (!p.IsVariable)
        {
          int size = ValueDecoder.FixedSize(oc.Column.TypeId, oc.Column.MaxLength, oc.Column.Precision, oc.Column.Scale);
          // A type with no fixed size, or a value running past the record's fixed part, is
          // reported as missing rather than read out of bounds.
          if (size <= 0 || p.LeafOffset + size > rec.FixedEnd)
          {
            states[i] = ValueState.Missing;
            continue;
          }
          // Decoded straight off the page: no intermediate byte[] per value.
          ReadOnlySpan<byte> data = rec.Fixed(page, p.LeafOffset, size);
          values[i] = ValueDecoder.Decode(oc.Column.TypeId, data, oc.Column.Precision, oc.Column.Scale, oc.Column.CollationId, p.BitPosition);
          states[i] = ValueState.Ok;
        }
        else
        {
          int vi = p.VarIndex;
          if (vi >= rec.VarCount)
          {
            // The physical record carries fewer variable columns than the rebuilt definition.
            if (p.NullBit > rec.ColumnCount && rec.ColumnCount > 0)
              states[i] = ValueState.Missing;
            else
            {
              values[i] = EmptyValueOf(oc.Column.TypeId);
              states[i] = ValueState.Ok;
            }
            continue;
          }
          ReadOnlySpan<byte> data = rec.VarColumn(page, vi);
          // With LOB resolution off, the value stays null but the state is Ok, so callers must not
          // read a null value here as SQL NULL.
          if (rec.IsComplex(vi) && !resolveLobs)
          {
            // A LOB pointer, not the value: leave it for the restore stage to chain and assemble.
            states[i] = ValueState.Ok;
            continue;
          }
          if (rec.IsComplex(vi))
          {
            // LOB-pointer entry.
            LobResult lob = SqlTypes.IsLegacyLob(oc.Column.TypeId) && data.Length == 16
                ? _lobs.ReadTextPointer(data)
                : _lobs.ReadInRowRoot(data);
            if (lob.Data == null)
            {
              states[i] = ValueState.LobUnreadable;
              // Only the first problem in a row is kept, so later column failures do not overwrite
              // the earliest message.
              problem ??= oc.Name + ": " + lob.Problem;
              continue;
            }
            values[i] = ValueDecoder.Decode(oc.Column.TypeId, lob.Data, oc.Column.Precision, oc.Column.Scale, oc.Column.CollationId, 0);
            // A partial LOB is still decoded and returned, marked incomplete, rather than being
            // discarded.
            states[i] = lob.Complete ? ValueState.Ok : ValueState.LobIncomplete;
            if (!lob.Complete) problem ??= oc.Name + ": " + lob.Problem;
          }
          else
          {
            values[i] = ValueDecoder.Decode(oc.Column.TypeId, data, oc.Column.Precision, oc.Column.Scale, oc.Column.CollationId, 0);
            states[i] = ValueState.Ok;
          }
        }
      }
      catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException or IndexOutOfRangeException)
      {
        states[i] = ValueState.Undecodable;
        problem ??= oc.Name + ": " + ex.Message;
      }
    }
    return (values, states);
  }

  /// <summary>
  /// Decodes a record found by a deleted-record scan when it fits the table's physical layout:
  /// as many columns as the layout, and every value decodable. With <paramref name="skipLobs"/> no LOB is followed.
  /// </summary>
  public (object?[] Values, ValueState[] States)? Fits(byte[] page, ParsedRecord rec, List<PhysicalColumn> layout,
      List<OutputColumn> cols, bool skipLobs = false)
  {
    if (rec.HasNullBitmap && rec.ColumnCount != layout.Count(p => !p.IsDropped)) return null;
    var decoded = DecodeRow(page, rec, cols, out _, resolveLobs: !skipLobs);
    return decoded == null || decoded.Value.States.Any(s => s == ValueState.Undecodable) ? null : decoded;
  }

  private static object EmptyValueOf(SqlTypeId t)
  {
    return SqlTypes.IsUnicode(t) || SqlTypes.IsAnsiText(t) ? "" : Array.Empty<byte>();
  }
}

/// <summary>
/// A <c>sql_variant</c> value on its way to export: the payload plus the type it was stored as,
/// because a date in that slot is not the same kind of value as a date column.
/// </summary>
public sealed record SqlVariantValue(SqlTypeId BaseType, object Value, byte Precision = 0, byte Scale = 0, short MaxLength = 0)
{
  public override string ToString()
  {
    return Value?.ToString() ?? "NULL";
  }
}

/// <summary>A decimal too wide for any CLR numeric type, kept verbatim for export.</summary>
public sealed record BigDecimalValue(string Text)
{
  public override string ToString()
  {
    return Text;
  }
}
