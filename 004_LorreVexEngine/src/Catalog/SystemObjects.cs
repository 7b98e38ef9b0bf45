/*
 * Names a fixed set of system table object ids and reads fields from one row of such a table.
 * SystemObjectIds keys a display-name table and a minimum fixed-data end offset table by the same
 * ids. SysRow pairs a page buffer with a ParsedRecord and reads values at offsets relative to the
 * record's start. Variable-length and nullable columns go through the record's null bitmap and
 * variable-column table.
 */
using System.Buffers.Binary;
using System.Text;
using LorreVex.Engine.Records;
using LorreVex.Storage;

namespace LorreVex.Engine.Catalog;

public static class SystemObjectIds
{
    public const int SysRsCols = 3;
    public const int SysRowsets = 5;
    public const int SysAllocUnits = 7;
    public const int SysSchObjs = 34;
    public const int SysColPars = 41;
    public const int SysIdxStats = 54;
    public const int SysIsCols = 55;
    public const int SysObjValues = 60;
    public const int SysClsObjs = 64;
    public const int SysSingleObjRefs = 74;
    public const int SysPruFiles = 24;

    public static readonly Dictionary<int, string> Names = new()
    {
        [SysRsCols] = gi.he.er(),
        [SysRowsets] = gi.he.eS(),
        [SysAllocUnits] = gi.he.es(),
        [SysSchObjs] = gi.he.eT(),
        [SysColPars] = gi.he.et(),
        [SysIdxStats] = gi.he.eU(),
        [SysIsCols] = gi.he.eu(),
        [SysObjValues] = gi.he.eV(),
        [SysClsObjs] = gi.he.ev(),
        [SysSingleObjRefs] = gi.he.eW(),
        [SysPruFiles] = gi.he.ew(),
    };

    /// <summary>
    /// Gives one integer per system table id, keyed the same way as Names.
    /// </summary>
    public static readonly Dictionary<int, int> MinFixedEnd = new()
    {
        [SysRsCols] = 54,
        [SysRowsets] = 40,
        [SysAllocUnits] = 69,
        [SysSchObjs] = 44,
        [SysColPars] = 45,
        [SysIdxStats] = 39,
        [SysIsCols] = 24,
        [SysObjValues] = 17,
        [SysClsObjs] = 35,
        [SysSingleObjRefs] = 25,
        [SysPruFiles] = 70,
    };
}

/// <summary>
/// As a ref struct holding a span, a SysRow lives only on the stack and cannot outlive the page
/// buffer it reads.
/// </summary>
public readonly ref struct SysRow
{
    private readonly ReadOnlySpan<byte> _page;
    public ParsedRecord Record { get; }
    public SysRow(ReadOnlySpan<byte> page, ParsedRecord record) { _page = page; Record = record; }

    /// <summary>
    /// Every accessor adds Record.Offset, so off counts from the start of the record, not the page.
    /// </summary>
    public byte U8(int off) => _page[Record.Offset + off];
    public short I16(int off) => BinaryPrimitives.ReadInt16LittleEndian(_page[(Record.Offset + off)..]);
    public int I32(int off) => BinaryPrimitives.ReadInt32LittleEndian(_page[(Record.Offset + off)..]);
    public long I64(int off) => BinaryPrimitives.ReadInt64LittleEndian(_page[(Record.Offset + off)..]);
    /// <summary>
    /// Reads two ASCII bytes and drops trailing whitespace.
    /// </summary>
    public string Char2(int off) => Encoding.ASCII.GetString(_page.Slice(Record.Offset + off, 2)).TrimEnd();
    public ReadOnlySpan<byte> Bytes(int off, int len) => _page.Slice(Record.Offset + off, len);
    public bool IsNull(int nullBit) => Record.IsNull(_page, nullBit);
    public string? NVar(int varIndex, int nullBit)
    {
        // Returns null when the null bit is set or the record has too few variable columns.
        if (IsNull(nullBit) || varIndex >= Record.VarCount) return null;
        var slice = Record.VarColumn(_page, varIndex);
        // An odd byte count is not whole UTF-16 code units, so it returns null instead of
        // decoding.
        return slice.Length % 2 != 0 ? null : Encoding.Unicode.GetString(slice);
    }

    public byte[]? Var(int varIndex, int nullBit)
    {
        if (IsNull(nullBit) || varIndex >= Record.VarCount) return null;
        // Copies the bytes to a new array, so the result stays valid after the page span is gone.
        return Record.VarColumn(_page, varIndex).ToArray();
    }
}
