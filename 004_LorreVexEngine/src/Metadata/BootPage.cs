using System.Buffers.Binary;
using LorreVex.Engine.Pages;

namespace LorreVex.Engine.Metadata;

/// <summary>
/// Page 9 — the boot page.
///
/// The boot page holds <c>dbi_dbid</c>, <c>dbi_version</c>, the database name,
/// the compatibility level, the server build and the first page of the system
/// table SYSROWSETS (dbi_firstSysIndexes).
/// </summary>
public sealed record BootPage
{
    /// <summary>
    /// Fixed page number of the boot page within the file; Parse does not check it and relies on
    /// the caller to pass page 9.
    /// </summary>
    public const long PageNumber = 9;

    public int DbVersion { get; init; }
    public int CreateVersion { get; init; }
    public string? DatabaseName { get; init; }
    /// <summary>dbi_dbid. In 1..32767; null otherwise.</summary>
    public int? DatabaseId { get; init; }
    /// <summary>dbi_compatibilityLevel. 60..200 in multiples of ten; null otherwise.</summary>
    public int? CompatibilityLevel { get; init; }
    /// <summary>FirstSysIndexes — first PageId of SYSROWSETS. dbi_firstSysIndexes.</summary>
    public PageId? FirstSysIndexes { get; init; }
    public string? ServerBuild { get; init; }   // "avail_major.avail_minor.avail_build"
    public int? ServerMajor { get; init; }
    public Guid? FamilyGuid { get; init; }
    public uint? CollationId { get; init; }
    /// <summary>dbi_checkptLSN — LSN of the last checkpoint.</summary>
    public Lsn CheckpointLsn { get; init; }

    /// <summary>A minor inconsistency within the page itself (DatabaseName, version).</summary>
    public List<string> Problems { get; init; } = new();

    public string VersionText => SqlVersions.Describe(DbVersion);

    /// <summary>
    /// Returns null unless the span holds a full 8192-byte page whose header version is 1 and whose
    /// type is Boot; field-level oddities are kept as Problems or null properties instead.
    /// </summary>
    public static BootPage? Parse(ReadOnlySpan<byte> p)
    {
        if (p.Length < Page.Size) return null;
        var h = PageHeader.Parse(p);
        if (h.HeaderVersion != 1 || h.Type != PageType.Boot) return null;

        var problems = new List<string>();
        int dbVersion = BinaryPrimitives.ReadUInt16LittleEndian(p[100..]);
        int createVersion = BinaryPrimitives.ReadUInt16LittleEndian(p[102..]);
        // A database version outside 500..3000 is recorded as a problem and stored as 0, so
        // DbVersion is never an implausible raw value.
        if (dbVersion is < 500 or > 3000)
        { problems.Add($"Versión fuera de rango {dbVersion}"); dbVersion = 0; }
        // An out-of-range create version is zeroed silently, with no entry in Problems.
        if (createVersion is < 500 or > 3000)
            createVersion = 0;

        var name = ReadName(p.Slice(148, 256));
        if (name == null) problems.Add("DatabaseName ausente o con caracteres de control");

        int dbid = BinaryPrimitives.ReadUInt16LittleEndian(p[408..]);
        int compat = BinaryPrimitives.ReadUInt16LittleEndian(p[410..]);

        var firstSysIndexes = PageId.Read(p, 612);
        uint avail = BinaryPrimitives.ReadUInt32LittleEndian(p[780..]);
        // avail packs major in the top byte, minor in the next byte and build in the low 16 bits;
        // for example 0x0F0007D0 gives 15.0.2000.
        int major = (int)(avail >> 24), minor = (int)(avail >> 16) & 0xFF, build = (int)avail & 0xFFFF;
        // Major and build are checked for plausibility, but minor is not, since any byte is
        // accepted.
        bool availPlausible = major is >= 8 and <= 40 && build is > 0 and < 60000;

        return new BootPage
        {
            DbVersion = dbVersion,
            CreateVersion = createVersion,
            DatabaseName = name,
            DatabaseId = dbid is > 0 and < 32768 ? dbid : null,
            CompatibilityLevel = compat is >= 60 and <= 200 && compat % 10 == 0 ? compat : null,
            FirstSysIndexes = firstSysIndexes.FileId is > 0 and < 32768 && firstSysIndexes.Page > 0 ? firstSysIndexes : null,
            ServerBuild = availPlausible ? $"{major}.{minor}.{build}" : null,
            ServerMajor = availPlausible ? major : null,
            FamilyGuid = new Guid(p.Slice(504, 16)),
            CollationId = BinaryPrimitives.ReadUInt32LittleEndian(p[488..]),
            CheckpointLsn = Lsn.Read(p, 444),
            Problems = problems,
        };
    }

    /// <summary>
    /// Nombre de la base: cadena UTF-16LE rellena hasta los 256
    /// bytes. Se recorta sólo lo que marca el espacio de relleno del diseñador
    /// (U+2020, espacio o NUL) y cualquier otro carácter de control o
    /// sustitución indica que los bytes no son un nombre — devuelve
    /// <c>null</c>.
    /// </summary>
    internal static string? ReadName(ReadOnlySpan<byte> bytes)
    {
        // The 256-byte slice decodes to exactly 128 UTF-16 chars, so the later length check can
        // only reject an empty name.
        string s = System.Text.Encoding.Unicode.GetString(bytes);
        int end = s.Length;
        while (end > 0 && (s[end - 1] == '†' || s[end - 1] == ' ' || s[end - 1] == '\0')) end--;
        s = s[..end];
        if (s.Length == 0 || s.Length > 128) return null;
        foreach (char c in s)
            if (char.IsControl(c) || char.IsSurrogate(c) || c == '\uFFFD') return null;
        return s;
    }
}
