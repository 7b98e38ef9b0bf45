using System.Collections.Generic;

namespace LorreVex.Engine.Analysis;

/// <summary>
/// Heuristic encrypted-region detection report.
/// </summary>
public sealed record EncryptionAssessment
{
    /// <summary>True when any high-entropy run was detected.</summary>
    public bool IndicatorsFound { get; init; }

    /// <summary>"" (none found), "may be encrypted", or "likely encrypted".</summary>
    public string Verdict { get; init; } = "";

    /// <summary>Pages that look encrypted.</summary>
    public long EncryptedLookingPages { get; init; }

    /// <summary>High-entropy pages that also fail their checksum.</summary>
    public long ChecksumErrorHighEntropyPages { get; init; }

    /// <summary>
    /// Denominator of Fraction; when zero or unset, Fraction is 0 rather than dividing by zero.
    /// </summary>
    public long TotalPages { get; init; }

    /// <summary>Gating fraction (encrypted-looking plus corrupt high-entropy).</summary>
    public double Fraction => TotalPages > 0
        ? (double)(EncryptedLookingPages + ChecksumErrorHighEntropyPages) / TotalPages
        : 0;

    /// <summary>
    /// How contiguous the encrypted-looking pages are: "none" / "clustered"
    /// (one or few contiguous runs - e.g. one TDE extent - with good pages
    /// outside) / "scattered" (damage spread across the file).
    /// </summary>
    public string Pattern { get; init; } = "";

    /// <summary>Bytes after the last whole page of the largest file (a stray encryption key etc.).</summary>
    public long TrailingBytes { get; init; }

    /// <summary>
    /// Contiguous runs as start and length, presumably in pages. One run with good pages outside
    /// suggests a clustered pattern; many short runs suggest scattered damage.
    /// </summary>
    public List<(long Start, long Length)> Runs { get; init; } = new();
}
