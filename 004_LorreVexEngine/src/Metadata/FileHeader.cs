using System.Buffers.Binary;
using System.Text;
using LorreVex.Engine.Pages;
using LorreVex.Engine.Records;

namespace LorreVex.Engine.Metadata;

/// <summary>
/// Page 0 of each file — the file header.
///
/// The page has a single row in slot 0 whose values are held in variable-length
/// columns. A page without that row, or with fewer than 28 variable columns,
/// is not parsed. A numeric column of unexpected length reads as -1 and a GUID
/// column of unexpected length as <see cref="System.Guid.Empty"/>.
/// The logical name is Unicode with no terminator: null for a zero-length value,
/// and rejected if it contains control characters.
/// </summary>
public sealed record FileHeader
{
    public Guid BindingId { get; init; }
    public int FileId { get; init; }
    public int FileGroupId { get; init; }
    /// <summary>Variable column 4.</summary>
    public long SizePages { get; init; }
    public long MaxSizePages { get; init; }
    public long Growth { get; init; }
    /// <summary>Variable column 12.</summary>
    public long MinSizePages { get; init; }
    /// <summary>File sector size in bytes.</summary>
    public int SectorSize { get; init; }
    public Guid FileIdGuid { get; init; }
    public string? LogicalName { get; init; }

    /// <summary>A value inconsistency within the page (FileId out of range).</summary>
    public List<string> Problems { get; init; } = new();

    /// <summary>
    /// Returns null for a short page, a wrong header version or type, no slots, a slot offset
    /// outside 96..8191, an unreadable record or fewer than 28 variable columns.
    /// </summary>
    public static FileHeader? Parse(ReadOnlySpan<byte> p)
    {
        if (p.Length < Page.Size) return null;
        var h = PageHeader.Parse(p);
        if (h.HeaderVersion != 1 || h.Type != PageType.FileHeader || h.SlotCount < 1) return null;

        int recordOffset = SlotArray.Offset(p, 0);
        // An offset below 96 would point into the page header.
        if (recordOffset < PageHeader.Size || recordOffset >= Page.Size) return null;
        var parsed = RecordReader.TryParse(p, recordOffset, limit: -1);
        if (parsed == null || parsed.VarCount < 28) return null;

        var cols = new byte[parsed.VarCount][];
        // Columns are copied to arrays because the local functions below cannot capture a span.
        for (int c = 0; c < parsed.VarCount; c++) cols[c] = parsed.VarColumn(p, c).ToArray();

        var problems = new List<string>();
        int fileId = UInt16(2);
        // An out-of-range FileId is recorded as a problem and stored as 0; a wrong-length column
        // reads as -1 and lands here too.
        if (fileId is <= 0 or > 32767) { problems.Add("FileId inválido"); fileId = 0; }

        var nameBytes = cols[27];
        // Odd lengths cannot be UTF-16LE, and 256 bytes caps the name at 128 chars.
        string? logical = nameBytes.Length > 0 && nameBytes.Length <= 256 && nameBytes.Length % 2 == 0
            ? Encoding.Unicode.GetString(nameBytes) : null;
        if (logical != null && logical.Any(char.IsControl)) logical = null;   // bytes, not a name

        return new FileHeader
        {
            BindingId = Guid(0),
            FileId = fileId,
            FileGroupId = UInt16(3),
            SizePages = UInt32(4),
            MaxSizePages = UInt32(5),
            Growth = UInt32(6),
            MinSizePages = UInt32(12),
            SectorSize = (int)UInt32(15),
            FileIdGuid = Guid(23),
            LogicalName = logical,
            Problems = problems,
        };

        int UInt16(int n) => cols[n].Length == 2 ? BinaryPrimitives.ReadUInt16LittleEndian(cols[n]) : -1;
        // Reads a 4-byte unsigned value into a long so that -1 stays distinct from any real size.
        long UInt32(int n) => cols[n].Length == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(cols[n]) : -1;
        Guid Guid(int n) => cols[n].Length == 16 ? new Guid(cols[n]) : System.Guid.Empty;
    }
}
