using System;

namespace LorreVex.Storage;

/// <summary>
/// Восстановление страницы с защитой от неполной записи.
///
/// Страница состоит из 16 секторов по 512 байт. Младшие 2 бита последнего байта
/// каждого сектора содержат метку, а исходные биты хранятся в поле по смещению 60.
/// </summary>
public static class TornPage
{
    private const int SectorSize = 512;

    private const uint TornBitsFlag = 256;
    private const uint ChecksumFlag = 512;

    /// <summary>
    /// Возвращает исходные биты секторов 1–15, если метки всех секторов совпадают.
    /// Возвращает false, если метки различаются (страница записана не полностью).
    /// </summary>
    public static bool Restore(Span<byte> page)
    {
        if (page.Length < DatabaseFile.PageSize)
        {
            // A buffer shorter than one page is left as is and counts as success.
            return true; // неполная страница
        }

        // флаги страницы по смещению 4: нужен бит 256 без бита 512
        var flags = (ushort)(page[4] | page[5] << 8);
        // Only pages with flag 256 set and flag 512 clear carry sector labels; every other page
        // counts as whole.
        if ((flags & TornBitsFlag) == 0 || (flags & ChecksumFlag) != 0)
        {
            return true;
        }

        // Поле с исходными битами секторов по смещению 60
        var originalBits = page[60] | (uint)page[61] << 8 | (uint)page[62] << 16 | (uint)page[63] << 24;

        // Sector 0 has no check or restore of its own; only the low two bits of the field are
        // compared with the labels of sectors 1 to 15.
        var label = originalBits & 3;
        for (var i = 1; i < 16; i++)
        {
            if ((page[i * SectorSize + SectorSize - 1] & 3) != label)
            {
                return false;
            }
        }

        // Возвращаем исходные 2 бита в последний байт каждого сектора
        for (var i = 1; i < 16; i++)
        {
            // Sector i gets bits 2i and 2i+1 of the field; for sector 3 that is (originalBits >> 6) & 3.
            page[i * SectorSize + SectorSize - 1] = (byte)(page[i * SectorSize + SectorSize - 1] & ~3 | (int)(originalBits >> 2 * i & 3));
        }

        return true;
    }
}
