/*
 * Builds proposed replacements for two damaged header pages, the Boot Page (page 9 of file 1) and
 * a data file's File Header (page 0), and reports each field as a FieldProposal with its current,
 * evidence, reference and proposed value plus warnings. Each proposal starts from a clone of a
 * caller-supplied reference page, so bytes it does not write are kept from that template. Values
 * come from the damaged database where readable (page LSNs, the first sys.sysindexes leaf, GUIDs,
 * page counts), otherwise from the catalog or new GUIDs. Finish must run after the last byte is
 * written, because the checksum it stores covers the whole page.
 */
using System.Buffers.Binary;
using System.Text;
using LorreVex.Engine;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Metadata;
using LorreVex.Engine.Pages;
using LorreVex.Engine.Records;

namespace LorreVex.Repair;

/// <summary>
/// Reconstruye headers (Boot Page y File Header) con diff campo-por-campo y
/// procedencia explícita.
/// </summary>
public static class HeaderReconstructor
{
    /// <summary>
    /// Byte offsets inside the Boot Page. The proposal writes the name, checkpoint, last-full LSN,
    /// both GUIDs, catalog GUID and sys_idx_start at these offsets; the other fields keep the bytes
    /// cloned from the reference.
    /// </summary>
    private const int O_DBVERSION = 100;
    private const int O_CREATEVERSION = 102;
    private const int O_DBNAME = 148;
    private const int O_DBID = 408;
    private const int O_COMPATLEVEL = 410;
    private const int O_CHECKPOINT = 444;
    private const int O_LASTFULL = 468;
    private const int O_FAMILYGUID = 504;
    private const int O_DBIDGUID2 = 552;
    private const int O_CATALOGGUID = 788;
    private const int O_SYSIDXREF = 612;

    /// <summary>El mayor LSN de escritura entre las páginas presentes de los
    /// ficheros de datos.</summary>
    public static Lsn MaxPageLsn(SqlDatabase db)
    {
        var max = default(Lsn);
        var buffer = new byte[Page.Size];
        foreach (var file in db.DataFiles)
        {
            // Files already scanned carry their maximum page LSN, so their pages are not read
            // again.
            if (file.Scanned) { if (file.MaxPageLsn.CompareTo(max) > 0) max = file.MaxPageLsn; continue; }
            for (var n = 0L; n < file.PageCount; n++)
            {
                // Only pages in the Present state that read successfully count, so on a database
                // with nothing readable the result stays default(Lsn).
                if (file.StateOf(n) != PageState.Present) continue;
                if (!file.Source.TryReadPage(n, buffer)) continue;
                // The page LSN sits at header offset 40, the same offset ProposeBootPage
                // overwrites with the new checkpoint LSN.
                var pageLsn = Lsn.Read(buffer, 40);
                if (pageLsn.CompareTo(max) > 0) max = pageLsn;
            }
        }
        return max;
    }

    /// <summary>Localiza físicamente la primera página de nivel 0 (sin página
    /// previa) de sys.sysindexes.</summary>
    public static PageId? FindFirstSysIndexes(SqlDatabase db)
    {
        const long allocationUnitId = 458_752;
        var buffer = new byte[Page.Size];
        // Walks, in the order db.PagesOf yields them, the pages of this fixed allocation unit id,
        // which the method treats as sys.sysindexes.
        foreach (var page in db.PagesOf(allocationUnitId))
        {
            if (!db.TryReadPage(page, buffer)) continue;
            var h = PageHeader.Parse(buffer);
            // The first unreadable-safe match wins: a data page at leaf level with a null
            // previous-page pointer. Null is returned when no page matches.
            if (h.Type == PageType.Data && h.Level == 0 && h.PrevPage.IsNull) return page;
        }
        return null;
    }

    public static PageReconstruction ProposeBootPage(SqlDatabase damaged, byte[] referenceBootPage, string databaseName)
    {
        // The Boot Page only lives in file 1; without it there is nothing to compare against, so
        // the call fails rather than proposing blind.
        var file = damaged.FileById(1)
                   ?? throw new InvalidOperationException("La BD dañada no tiene fichero primario: no hay Boot Page de partida.");

        var original = new byte[Page.Size];
        // The read result is not checked; the current header is judged by BootPage.Parse below,
        // which may yield null.
        file.Source.TryReadPage(9, original);

        // The reference is parsed first so a page that is not a Boot Page at all is rejected
        // before the checksum test.
        var reference = BootPage.Parse(referenceBootPage)
                        ?? throw new ArgumentException("La página de referencia no es una Boot Page válida.");

        // Una plantilla con checksum propio que no cuadra está corrupta.
        if (!PageInspector.ChecksumMatches(referenceBootPage))
        {
            var hdr = PageHeader.Parse(referenceBootPage);
            // A bad checksum is rejected only when the header says the page carries one; a
            // template without the checksum flag passes even if the computed value differs.
            if (hdr.HasChecksum)
                throw new ArgumentException("La página de referencia es una Boot Page corrupta con checksum propio: no sirve como plantilla. Dame una Boot Page original válida de un SQL Server.");
        }

        // May be null for an unreadable page; every Describe call then reports "?" for the current
        // value.
        var currentHeader = BootPage.Parse(original);

        var r = new PageReconstruction
        {
            Title = "Boot Page (página 9 del fichero primario)",
            PageNumber = 9,
            OriginalPage = original,
            ProposedPage = (byte[])referenceBootPage.Clone()
        };
        // p aliases r.ProposedPage, so every write below edits the proposal in place.
        var p = r.ProposedPage;

        r.Fields.Add(new FieldProposal("Cabecera de página", Describe(currentHeader, static b => b.DbVersion), "?",
            reference.DbVersion.ToString(), reference.DbVersion.ToString(), ValueOrigin.Reference,
            "Bytes de la página de referencia: el binario de una BD intacta nace en ese build exacto.",
            currentHeader is { DbVersion: not 0 } && currentHeader.DbVersion != reference.DbVersion
                ? "Solo coincide en el layout de la página y en que la BD es anterior a SQL 2000."
                : "La página está ilegible: se toma el layout íntegro de la plantilla de referencia."));

        // A readable current version that differs from the template's is allowed but warned about;
        // a zero or unreadable version gives no warning.
        if (currentHeader is { DbVersion: not 0 } && currentHeader.DbVersion != reference.DbVersion)
            r.Warnings.Add($"Atención: esta BD era de versión {currentHeader.DbVersion} y la referencia es de {reference.DbVersion}. Es aceptable solo porque ambas son anteriores a SQL 2000 (mismo layout de Boot Page).");

        // Nombre de BD: 256 bytes rellenos con espacios y el nombre en UTF-16.
        var name = new byte[256];
        name.AsSpan().Fill(0x20);
        // UTF-16 takes two bytes per character, so 128 characters fill the field exactly; a name
        // such as "Ventas" uses 12 bytes and the rest keep 0x20.
        var nameBytes = Encoding.Unicode.GetBytes(databaseName);
        if (nameBytes.Length > 256) throw new ArgumentException("El nombre de BD supera los 128 caracteres.");
        nameBytes.CopyTo(name.AsSpan());
        name.CopyTo(p.AsSpan(O_DBNAME));

        // The File Header's logical name is compared without case against the chosen name to tell
        // the engineer whether the two agree.
        var logicalName = damaged.FileById(1)?.Header?.LogicalName;
        r.Fields.Add(new FieldProposal("Nombre de BD", Describe(currentHeader, static b => b.DatabaseName), logicalName ?? "?",
            reference.DatabaseName ?? "null", databaseName, ValueOrigin.Engineer,
            "Origen indicado en la propuesta.",
            logicalName is { } l && !l.Equals(databaseName, StringComparison.OrdinalIgnoreCase)
                ? "Distinto del nombre lógico que declara el File Header: los dos deben quedar idénticos."
                : "Coincide con el nombre lógico del File Header."));

        // El checkpoint se coloca justo detrás del último LSN escrito en las páginas.
        var endLsn = MaxPageLsn(damaged);
        // The checkpoint is placed one slot after the highest page LSN, e.g. a maximum of 25:400:3
        // gives 25:400:4; with no readable pages it becomes 0:0:1.
        var ckpt = new Lsn(endLsn.Vlf, endLsn.Block, (ushort)(endLsn.Slot + 1));

        // Los LSN se escriben little-endian: VLF, bloque y slot.
        WriteLsn(p, O_CHECKPOINT, ckpt);
        WriteLsn(p, O_LASTFULL, ckpt);
        // The Boot Page's own page LSN is set to the same value, so MaxPageLsn never sees the
        // header ahead of the checkpoint.
        WriteLsn(p, 40, ckpt);

        r.Fields.Add(new FieldProposal("Último LSN de log", Describe(currentHeader, static b => b.CheckpointLsn), $"máx. en páginas: {endLsn}",
            reference.CheckpointLsn.ToString(), ckpt.ToString(), ValueOrigin.DamagedDatabase,
            "Origen indicado en la propuesta.",
            "LSN real, no cero: supera al LSN de la última página escrita."));

        var sysIdxProp = FindFirstSysIndexes(damaged);
        if (sysIdxProp is { } sysIdx)
        {
            // sys_idx_start is six bytes: a 32-bit page number followed by a 16-bit file id.
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(O_SYSIDXREF), (uint)sysIdx.Page);
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(O_SYSIDXREF + 4), (ushort)sysIdx.FileId);
        }
        else
        {
            // Without a located leaf the six bytes are zeroed instead of keeping the template's
            // pointer, which belongs to another database.
            p.AsSpan(O_SYSIDXREF, 6).Clear();
            r.Warnings.Add("No pude localizar sys.sysindexes íntegra en el fichero primario: sys_idx_start queda puesto a cero y el engine puede caer a reparaciones de índices en sucesivos reinicios.");
        }

        r.Fields.Add(new FieldProposal("sys_idx_start", Describe(currentHeader, static b => b.FirstSysIndexes), sysIdxProp?.ToString() ?? "?",
            reference.FirstSysIndexes?.ToString() ?? "?", sysIdxProp?.ToString() ?? "?", ValueOrigin.DamagedDatabase,
            "Origen indicado en la propuesta.",
            sysIdxProp is null ? "NO ENCONTRADA: sys_idx_start queda a 0 y el rebuild de catálogos puede no arrancar; revisar a mano." : "Coincide con la referencia donde se conserva la ubicación original."));

        // GUID de familia: se conserva el de la BD dañada si es legible y no nulo.
        var familyGuid = currentHeader?.FamilyGuid is { } g && g != Guid.Empty ? g : Guid.NewGuid();
        familyGuid.TryWriteBytes(p.AsSpan(O_FAMILYGUID));
        // The same GUID is written at both offsets so the two copies stay equal.
        familyGuid.TryWriteBytes(p.AsSpan(O_DBIDGUID2));
        r.Fields.Add(new FieldProposal("GUID de la BD", Describe(currentHeader, static b => b.FamilyGuid), "?",
            reference.FamilyGuid?.ToString() ?? "?", familyGuid.ToString(),
            currentHeader?.FamilyGuid is { } gg && gg != Guid.Empty ? ValueOrigin.DamagedDatabase : ValueOrigin.Generated,
            "Origen indicado en la propuesta.",
            "Se conserva el de la BD dañada si es legible; si no, se genera uno nuevo."));

        // Segundo identificador de catálogo: siempre nuevo.
        var secondCatalogGuid = Guid.NewGuid();
        // A fresh GUID on every call, so two proposals for the same database differ here.
        secondCatalogGuid.TryWriteBytes(p.AsSpan(O_CATALOGGUID));
        r.Fields.Add(new FieldProposal("Segundo GUID de catálogo", "?", "?", "—", "(nuevo)",
            ValueOrigin.Generated, "Origen indicado en la propuesta.", "Segundo verificador de identidad de los catálogos."));

        // DatabaseId and compatibility level are reported but not written; their bytes are those
        // cloned from the reference.
        r.Fields.Add(new FieldProposal("DatabaseId", Describe(currentHeader, static b => b.DatabaseId), "?",
            reference.DatabaseId?.ToString() ?? "?", reference.DatabaseId?.ToString() ?? "?", ValueOrigin.Reference,
            "Campo del engine que cuelga de la identidad de la BD.", "Se conserva el valor de la referencia."));

        r.Fields.Add(new FieldProposal("Compat. level", Describe(currentHeader, static b => b.CompatibilityLevel), "?",
            reference.CompatibilityLevel?.ToString() ?? "?", reference.CompatibilityLevel?.ToString() ?? "?", ValueOrigin.Reference,
            "Campo del engine que cuelga de la identidad de la BD.", "Se hereda el nivel de la referencia."));

        // Runs after every field write and before the checksum row, which reads the value Finish
        // just stored at offset 60.
        Finish(p);

        r.Fields.Add(new FieldProposal("Checksum de página",
            Describe(currentHeader, _ => $"0x{BinaryPrimitives.ReadUInt32LittleEndian(original.AsSpan(60)):x8}"), "?",
            "?", $"0x{BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(60)):x8}", ValueOrigin.Computed,
            "Siempre se recalcula con el algoritmo de CalculateCheckSum (ver docs/format/checksum.md).",
            "Lo calcula la fábrica; nunca se copia del original porque cubre todo el contenido de la página."));

        return r;
    }

    /// <summary>
    /// Propone el File Header (página 0) de un fichero a partir de una página
    /// de referencia. Los GUIDs de enlace (binding y file id) se conservan si
    /// se pueden leer; si no, se toman del catálogo o se generan.
    /// </summary>
    public static PageReconstruction ProposeFileHeader(DataFile file, byte[] referenceFileHeaderPage, string logicalName, SqlDatabaseFile? catalogEntry = null)
    {
        var original = new byte[Page.Size];
        file.Source.TryReadPage(0, original);

        var reference = FileHeader.Parse(referenceFileHeaderPage) ?? throw new ArgumentException("La página de referencia no es un File Header válido.");
        // Slot 0 of the reference holds the File Header record whose variable columns are
        // rewritten below.
        var refRecord = RecordReader.TryParse(referenceFileHeaderPage, SlotArray.Offset(referenceFileHeaderPage, 0))!;
        FileHeader? current = FileHeader.Parse(original);
        var fileId = file.FileId;
        var sizePages = (uint)file.PageCount;
        var binding = current?.BindingId is { } b && b != Guid.Empty ? b : Guid.NewGuid();
        // The file GUID falls back in order: readable non-empty current value, then the catalog
        // entry's GUID, then a new one.
        var fileGuid = current?.FileIdGuid is { } fg && fg != Guid.Empty ? fg : catalogEntry?.FileGuid ?? Guid.NewGuid();

        // Si el File Header original es ilegible, manda el nombre lógico del catálogo.
        if (!string.IsNullOrEmpty(catalogEntry?.LogicalName) && current is null) logicalName = catalogEntry!.LogicalName!;

        // Los GUIDs de la plantilla se sustituyen por los del fichero en toda la página.
        var page = (byte[])referenceFileHeaderPage.Clone();
        // Swapping before the columns are copied keeps the template's GUIDs from leaking into any
        // column that is not explicitly rewritten.
        SwapGuids(page, reference.BindingId, binding);
        SwapGuids(page, reference.FileIdGuid, fileGuid);
        // The variable columns are read from the swapped page, so template GUIDs in any of them are
        // replaced as well.
        var refVars = new List<byte[]>();
        for (var c = 0; c < refRecord.VarCount; c++) refVars.Add(refRecord.VarColumn(page, c).ToArray());

        // Column indexes are positional in the reference record, which must have at least 28
        // variable columns or the indexing throws.
        refVars[2] = BitConverter.GetBytes((ushort)fileId);
        refVars[4] = BitConverter.GetBytes(sizePages);
        // Column 12 is capped at the file size, e.g. a reference value of 1024 on a 640-page file
        // becomes 640, while a smaller value is kept.
        refVars[12] = BitConverter.GetBytes(Math.Min(sizePages, BitConverter.ToUInt32(refVars[12])));
        refVars[0] = binding.ToByteArray();
        refVars[23] = fileGuid.ToByteArray();
        refVars[27] = Encoding.Unicode.GetBytes(logicalName);

        // El registro se reconstruye entero con los valores nuevos.
        var body = RebuildRecord(page, refRecord, refVars);
        // Header, record and the two-byte slot entry at the page end must fit; otherwise no page
        // is produced.
        if (PageHeader.Size + body.Length > Page.Size - 2) throw new InvalidOperationException("El File Header no cabe en una página.");
        // The area between header and slot array is cleared so no leftovers of the template record
        // remain after the shorter or longer new one.
        page.AsSpan(PageHeader.Size, Page.Size - PageHeader.Size - 2).Clear();
        body.CopyTo(page.AsSpan(PageHeader.Size));
        // Offset 30 receives the position right after the new record and offset 28 the remaining
        // free bytes, both derived from the rebuilt length.
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(30), (ushort)(PageHeader.Size + body.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(28), (ushort)(8096 - body.Length - 2));
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(36), (ushort)fileId);
        // Slot 0 in the last two bytes points at the record, which always starts right after the
        // header.
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(Page.Size - 2), (ushort)PageHeader.Size);

        Finish(page);

        var r = new PageReconstruction
        {
            Title = $"File Header del fichero {fileId}: {file.Name}",
            PageNumber = 0,
            OriginalPage = original,
            ProposedPage = page
        };
        r.Fields.Add(new FieldProposal("FileId (col 2)", current?.FileId.ToString() ?? "?", $"{file.FileId} ({file.FileIdEvidence})",
            reference.FileId.ToString(), fileId.ToString(), ValueOrigin.DamagedDatabase, "Origen indicado en la propuesta.", "Coincide en los catálogos que el engine lee: nombre de FG (NAME_fgadm) y sys.database_files (%04X). El nombre físico del .ndf no entra en ningún SELECT."));
        r.Fields.Add(new FieldProposal("SizeInPages (col 4)", current?.SizePages.ToString() ?? "?", $"{file.PageCount} (medido)",
            reference.SizePages.ToString(), sizePages.ToString(), ValueOrigin.DamagedDatabase,
            "Origen indicado en la propuesta.", "Corresponde al tamaño físico real del .ndf reparado."));
        r.Fields.Add(new FieldProposal("LogicalName (col 27)", current?.LogicalName ?? "?", "?",
            reference.LogicalName ?? "?", logicalName, ValueOrigin.Engineer, "Origen indicado en la propuesta.", "Coincide con el nombre lógico del File Header."));
        // BindingId counts as kept only when it equals the parsed current value; any new GUID is
        // reported as generated.
        r.Fields.Add(new FieldProposal("BindingId (col 0)", current?.BindingId.ToString() ?? "?", "?", reference.BindingId.ToString(), binding.ToString(), binding == current?.BindingId ? ValueOrigin.DamagedDatabase : ValueOrigin.Generated,
            "Origen indicado en la propuesta.", "Se conserva el del original si es legible; si no, se genera uno nuevo."));

        r.Fields.Add(new FieldProposal("FileIdGuid (col 23)", current?.FileIdGuid.ToString() ?? "?", catalogEntry is not null ? $"{catalogEntry.FileGuid} (de catálogo)" : "?",
            reference.FileIdGuid.ToString(), fileGuid.ToString(),
            current is not null || catalogEntry is not null ? ValueOrigin.DamagedDatabase : ValueOrigin.Generated,
            "Origen indicado en la propuesta.", catalogEntry is not null ? "Conservado del sys.sysfiles reparado." : "Genérico: decisión bloqueante si no se puede parchear el payload."));

        if (current is null && catalogEntry is null) r.Warnings.Add("El File Header está ilegible y el fichero no está en sys.sysfiles: el GUID de file id y el nombre lógico no se pueden conservar y el engine aborta el registro igualmente con 'Failed to locate voodoo file <guid> in FileGroup <UNKNOWN>'.");

        // Re-parsing the finished page checks the rewritten columns; a null parse also triggers
        // the warning, since the first comparison is then already true.
        var verifyHeader = FileHeader.Parse(page);
        if (verifyHeader?.FileId != fileId || verifyHeader.SizePages != sizePages || verifyHeader.LogicalName != logicalName)
            r.Warnings.Add("El record del File Header no se pudo reconstruir completo: revisar el payload de la página.");
        return r;
    }

    /// <summary>
    /// Sustituye en el payload cada aparición de un GUID por otro.
    /// </summary>
    private static void SwapGuids(byte[] page, Guid oldGuid, Guid newGuid)
    {
        // Nothing is done for an empty template GUID or when the GUIDs already match.
        if (oldGuid == Guid.Empty || oldGuid == newGuid) return;
        var oldBytes = oldGuid.ToByteArray();
        var newBytes = newGuid.ToByteArray();
        // The scan starts after the page header and moves one byte at a time, so matches at any
        // alignment in the payload are replaced.
        for (var i = PageHeader.Size; i + 16 <= page.Length; i++)
            if (page.AsSpan(i, 16).SequenceEqual(oldBytes)) newBytes.CopyTo(page, i);
    }

    /// <summary>
    /// Reconstruye el record del File Header: la parte fija, el count
    /// versionado y el bitmap de nulos se copian tal cual de la referencia, y
    /// los campos variables se reescriben con sus nuevos offsets.
    /// </summary>
    private static byte[] RebuildRecord(byte[] referencePage, ParsedRecord refRecord, List<byte[]> refVars)
    {
        // One null-bitmap bit per column, rounded up: 30 columns give 4 bytes.
        var bitmapBytes = (refRecord.ColumnCount + 7) / 8;
        var varStart = refRecord.FixedEnd + 2 + bitmapBytes;
        // Values begin after the two-byte count and one two-byte end offset per column; with
        // FixedEnd 40, 30 columns and 28 columns this is 40+2+4+2+56 = 104.
        var valueStart = varStart + 2 + 2 * refVars.Count;

        var ms = new MemoryStream();
        ms.Write(referencePage, refRecord.Offset, refRecord.FixedEnd);    // type..offset fijo, tal cual
        ms.Write(referencePage, refRecord.Offset + refRecord.FixedEnd, 2 + bitmapBytes); // versioned + bitmap, tal cual
        ms.Write(BitConverter.GetBytes((ushort)refVars.Count));
        var run = valueStart;
        // Each entry is the running end offset from the record start, so a first 16-byte value
        // starting at 104 is recorded as 120 and the next value starts there.
        foreach (var v in refVars) { run += v.Length; ms.Write(BitConverter.GetBytes((ushort)run)); }
        foreach (var v in refVars) ms.Write(v);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes a 10-byte LSN: VLF in bytes 0–3, block in 4–7, slot in 8–9.
    /// </summary>
    private static void WriteLsn(byte[] page, int at, Lsn lsn)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(at), lsn.Vlf);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(at + 4), lsn.Block);
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(at + 8), lsn.Slot);
    }

    /// <summary>Marca la versión de página y recalcula el checksum.</summary>
    public static void Finish(byte[] page)
    {
        var pv = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(4));
        // The torn-page bits are cleared and the checksum flag set in the 16-bit field at offset 4
        // before the checksum is computed, so the stored checksum covers the final flag value.
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(4), (ushort)((pv & ~PageHeader.FlagTornBits) | PageHeader.FlagChecksum));
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(60), PageInspector.ComputeChecksum(page));
    }

    /// <summary>
    /// Returns "?" when the page could not be parsed and "null" when the parsed field itself is
    /// null, keeping the two cases apart in the report.
    /// </summary>
    internal static string Describe(BootPage? b, Func<BootPage, object?> pick)
        => b is null ? "?" : (pick(b)?.ToString() ?? "null");
}
