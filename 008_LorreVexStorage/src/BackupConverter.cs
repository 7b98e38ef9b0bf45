using System;
using System.IO;
using System.Threading;

namespace LorreVex.Storage;

/// <summary>
/// Копирует содержимое источника страниц в новый файл данных.
/// </summary>
public static class BackupConverter
{
    /// <summary>
    /// Копирует <paramref name="source"/> в <paramref name="outputPath"/> блоками по 256 страниц.
    /// Возвращает количество страниц, у которых первый байт равен 1.
    /// </summary>
    public static long WriteDataFile(IPageSource source, string outputPath, Action<double>? progress = null, CancellationToken ct = default)
    {
        // 256 pages of 8192 bytes is 2 MB per read and write.
        const int batchPages = 256;                  // 2 МБ за раз
        var marked = 0L;
        var buffer = new byte[batchPages * DatabaseFile.PageSize];

        // CreateNew throws if the output already exists, so an existing file is never overwritten.
        using var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1 << 20);
        // Presizing to the source length keeps the output as long as the source even when the copy
        // stops early on a failed read.
        output.SetLength(source.Length);

        for (var pageId = 0L; pageId < source.PageCount; pageId += batchPages)
        {
            ct.ThrowIfCancellationRequested();
            var read = source.ReadBytes(pageId * DatabaseFile.PageSize, buffer);
            if (read <= 0)
            {
                break;
            }

            for (var off = 0; off < read; off += DatabaseFile.PageSize)
            {
                // The count advances in page steps from the start of each batch, so only the first
                // byte of each page is checked.
                if (buffer[off] == 1)
                {
                    marked++;
                }
            }

            // Each batch goes at its own pages' offset, even after a short read.
            output.Position = pageId * DatabaseFile.PageSize;
            output.Write(buffer, 0, read);

            // Progress is reported once every 64 batches, about every 128 MB.
            if (pageId / batchPages % 64 == 0)
            {
                progress?.Invoke((double)pageId / source.PageCount);
            }
        }

        progress?.Invoke(1);
        return marked;
    }
}
