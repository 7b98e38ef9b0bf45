using System;
using System.Collections.Generic;
using System.Linq;

namespace LorreVex.Storage;

/// <summary>
/// Обнаруженный на носителе файл базы данных.
/// </summary>
public sealed class FoundDatabase
{
    private readonly List<PageRun> _runs = [];
    private readonly List<(long Disk, long File, long Length)> _rawExtents = [];

    /// <summary>Тип находки.</summary>
    public FoundKind Kind { get; set; }

    /// <summary>Id файла.</summary>
    public int FileId { get; init; }

    /// <summary>Серии страниц файла.</summary>
    public List<PageRun> Runs => _runs;

    /// <summary>Экстенты файла-бэкапа.</summary>
    public List<(long Disk, long File, long Length)> RawExtents => _rawExtents;

    /// <summary>Размер файла-бэкапа (байт).</summary>
    public long RawLength { get; set; }

    /// <summary>Это файл-бэкап?</summary>
    public bool IsRaw => Kind == FoundKind.BackupFile;

    /// <summary>Путь к файлу.</summary>
    public string? FilePath { get; set; }

    /// <summary>Количество страниц.</summary>
    public long Pages => IsRaw
        ? (RawLength + DatabaseFile.PageSize - 1) / DatabaseFile.PageSize
        : Runs.Sum(d => (long)d.Count);

    /// <summary>Количество подтверждённых страниц.</summary>
    public long VerifiedPages => Runs.Sum(d => (long)d.Verified);

    /// <summary>Наименьший номер страницы.</summary>
    public uint FirstPage => Runs.Count == 0 ? 0u : Runs.Min(d => d.FirstPage);

    /// <summary>Наибольший номер страницы.</summary>
    public uint LastPage => Runs.Count == 0 ? 0u : Runs.Max(d => d.LastPage);

    /// <summary>Размер файла (байт).</summary>
    public long SpanBytes => IsRaw ? RawLength : ((long)LastPage + 1) * DatabaseFile.PageSize;

    /// <summary>Количество фрагментов.</summary>
    public int Fragments => IsRaw ? RawExtents.Count : Runs.Select(d => d.Base).Distinct().Count();

    /// <summary>Наименьшее смещение серии на диске.</summary>
    public long DiskOffset => Runs.Count == 0 ? 0 : Runs.Min(d => d.DiskOffset);

    public bool HasFileHeader
    {
        get;
        init;
    }

    public bool HasBootPage
    {
        get;
        init;
    }

    /// <summary>Версия базы данных.</summary>
    public int DatabaseVersion
    {
        get;
        set;
    }

    /// <summary>Сборка сервера.</summary>
    public string? ServerBuild { get; set; }

    /// <summary>Уровень совместимости.</summary>
    public int CompatibilityLevel
    {
        get;
        set;
    }

    /// <summary>Примечание.</summary>
    public string Note { get; set; } = "";

    /// <summary>Имя.</summary>
    public string Name { get; set; } = "";
}
