/*
 * Rebuilds a database's metadata from the raw pages of its system tables and returns it as a
 * DatabaseCatalog of schemas, objects, tables, indexes, modules, foreign keys and files. Read
 * pulls each system table through ResolveCatalog, which walks that table's allocation units, keeps
 * leaf data pages in an accepted state and returns their records with the page LSN. ResolveCatalog
 * also tallies page statistics and findings into the catalog. The sections of Read run in a fixed
 * order because later ones look up what earlier ones stored: schemas before objects, objects and
 * names from system index keys before modules and tables, rowsets before their columns. Tables
 * missing from the object rows are then recovered from index metadata or from column rows alone,
 * and ResolveMaterialized reconciles declared and physical columns. ReadWithDeleted sets a
 * thread-local flag so that ResolveCatalog also returns ghost and carved records.
 */
using System.Text;
using System.Text.RegularExpressions;
using LorreVex.Core;
using LorreVex.Engine.Pages;
using LorreVex.Engine.Records;
using LorreVex.Engine.Reference;

namespace LorreVex.Engine.Catalog;

/// <summary>Reads the database catalog and returns a DatabaseCatalog.</summary>
public static class CatalogReader
{
    /// <summary>Set while <see cref="ReadWithDeleted"/> runs: ghost records of catalog pages are included as well.</summary>
    [ThreadStatic] private static bool _includeGhostRecords;

    /// <summary>
    /// Used only on module text whose object has no object row: group 1 picks the module type,
    /// optional group 2 the schema and group 3 the name, each possibly bracketed. The two-second
    /// timeout makes a runaway match throw RegexMatchTimeoutException instead of running on.
    /// </summary>
    private static readonly Regex ModuleHeader =
        new("<module-header-pattern>", RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(2));

    /// <summary>
    /// Each section reads one system table through ResolveCatalog and stores its results either in
    /// the catalog or in local maps that later sections join against.
    /// </summary>
    public static DatabaseCatalog Read(SqlDatabase db, CancellationToken ct = default)
    {
        var catalog = new DatabaseCatalog();

        // Falls back when a schema id has no plain-named row: id 1 becomes "dbo" and any other id
        // a synthetic name, so schema 7 with no row yields "schema_7". It reads catalog.Schemas at
        // call time, so it only sees schemas stored by the loop below.
        string SchemaName(int schemaId) =>
            catalog.Schemas.TryGetValue(schemaId, out var schema) ? schema : schemaId != 1 ? $"schema_{schemaId}" : "dbo";

        // user schemas
        foreach (var (entry, _) in ResolveCatalog(db, catalog, SystemObjectIds.SysClsObjs, ct))
        {
            var row = entry.Row;
            // Only rows with 50 in the byte at column 4 are taken. Names failing IsPlainIdentifier
            // are dropped, and SchemaName then falls back for that id.
            if (row.U8(4) != 50) continue;
            var schemaId = row.I32(5);
            var schemaName = row.NVar(0, 3);
            if (IsPlainIdentifier(schemaName))
                catalog.Schemas[schemaId] = schemaName;
        }

        // objects: keep the version from the page with the highest LSN per object id
        var objBestLsn = new Dictionary<int, Lsn>();
        foreach (var (entry, lsn) in ResolveCatalog(db, catalog, SystemObjectIds.SysSchObjs, ct))
        {
            var row = entry.Row;
            var objectId = row.I32(4);
            var name = row.NVar(0, 2);
            var type = row.Char2(17);
            // Rejects rows whose name fails IsPlainIdentifier, and rows whose type code is empty
            // or holds anything other than uppercase ASCII letters, digits and underscore.
            if (!IsPlainIdentifier(name) || type.Length == 0 || !type.All(c => c is >= 'A' and <= 'Z' or '_' or >= '0' and <= '9')) continue;
            // A row is skipped only when the stored LSN is strictly greater, so on equal LSNs the
            // later entry wins. ResolveCatalog puts ghost and carved records ahead of all live
            // ones, so a live record from the same page overrides a deleted one.
            if (objBestLsn.TryGetValue(objectId, out var prev) && prev.CompareTo(lsn) > 0) continue;
            objBestLsn[objectId] = lsn;
            // The two 8-byte values at columns 28 and 36 are decoded by ReadDateTime, which yields
            // null for values outside its accepted range.
            catalog.Objects[objectId] = new SqlObject(objectId, name, row.I32(8), type, row.I32(19),
                                                      ReadDateTime(row.Bytes(28, 8)), ReadDateTime(row.Bytes(36, 8)))
            { Status = row.I32(13), Property = row.I32(24) };
        }

        // Must run before the module and table recovery sections, which use catalog.IndexedNames
        // to name objects that have no object row.
        ResolveSysIndexKeys(db, catalog, ct);

        // declared columns per object
        var columns = new Dictionary<int, SortedDictionary<int, SqlColumn>>();
        // Collects declared columns per object id into a SortedDictionary keyed by column id, so
        // cols.Values later lists them in column-id order. A repeated column id overwrites the
        // earlier row.
        foreach (var (entry, _) in ResolveCatalog(db, catalog, SystemObjectIds.SysColPars, ct))
        {
            var row = entry.Row;
            // Only rows with zero in the 16-bit value at column 8 are used. Column ids of zero or
            // less and names failing IsPlainIdentifier are dropped as well.
            if (row.I16(8) != 0) continue;
            var objectId = row.I32(4);
            var columnId = row.I32(10);
            var name = row.NVar(0, 4);
            if (!IsPlainIdentifier(name) || columnId <= 0) continue;
            var status = row.I32(27);
            // Status bit 4 marks an identity column; only then is variable column 1 read and split
            // by IdentityValue into last value, increment and seed. Status bit 1 set makes
            // IsNullable false.
            var identity = (status & 4) != 0 ? row.Var(1, 16) : null;
            var column = new SqlColumn
            {
                ColumnId = columnId, Name = name, TypeId = (SqlTypeId)row.U8(14), UserTypeId = row.I32(15),
                MaxLength = row.I16(19), Precision = row.U8(21), Scale = row.U8(22), CollationId = row.I32(23),
                IsNullable = (status & 1) == 0, IsIdentity = (status & 4) != 0, IsRowGuidCol = (status & 8) != 0,
                IsComputed = (status & 16) != 0, DefaultObjectId = row.I32(37),
                IdentityLast = IdentityValue(identity, 0), IdentityIncrement = IdentityValue(identity, 1),
                IdentitySeed = IdentityValue(identity, 2),
            };
            if (!columns.TryGetValue(objectId, out var byId))
                columns[objectId] = byId = new SortedDictionary<int, SqlColumn>();
            byId[columnId] = column;
        }

        // allocation units
        foreach (var (entry, _) in ResolveCatalog(db, catalog, SystemObjectIds.SysAllocUnits, ct))
        {
            var row = entry.Row;
            var type = row.U8(12);
            // Only type values 0 to 3 are cast to AllocationUnitType; larger ones are skipped. The
            // three page ids are read as 6-byte values at columns 27, 33 and 39.
            if (type > 3) continue;
            var au = new AllocationUnit(row.I64(4), (AllocationUnitType)type, row.I64(13), row.I16(25),
                PageId.Read(row.Bytes(27, 6), 0), PageId.Read(row.Bytes(33, 6), 0), PageId.Read(row.Bytes(39, 6), 0),
                row.I64(45), row.I64(53));
            catalog.AllocationUnits[au.Id] = au;
        }

        // rowsets
        foreach (var (entry, _) in ResolveCatalog(db, catalog, SystemObjectIds.SysRowsets, ct))
        {
            var row = entry.Row;
            // Only rows with 1 in the byte at column 12 become rowsets, and a later row with the
            // same rowset id replaces the earlier one.
            if (row.U8(12) != 1) continue;
            var rowset = new Rowset
            {
                RowsetId = row.I64(4), ObjectId = row.I32(13), IndexId = row.I32(17), PartitionNumber = row.I32(21),
                RowCount = row.I64(31), CompressionLevel = row.U8(39),
            };
            catalog.Rowsets[rowset.RowsetId] = rowset;
        }

        // Runs after both allocation units and rowsets are loaded. Units whose owner rowset id has
        // no rowset stay only in catalog.AllocationUnits.
        foreach (var au in catalog.AllocationUnits.Values)
            if (catalog.Rowsets.TryGetValue(au.OwnerRowsetId, out var owner))
                owner.AllocationUnits.Add(au);

        // physical rowset columns
        foreach (var (entry, _) in ResolveCatalog(db, catalog, SystemObjectIds.SysRsCols, ct))
        {
            var row = entry.Row;
            var rowsetId = row.I64(4);
            catalog.Rowsets.TryGetValue(rowsetId, out var rowset);
            var status = row.I32(40);
            var columnId = row.I32(12);
            // SqlTypes.FromTi splits the packed 32-bit value at column 28 into type id, maximum
            // length, precision and scale.
            var (typeId, maxLength, precision, scale) = SqlTypes.FromTi(row.I32(28));
            // LeafOffset and NullBit keep the low 16 bits of their 32-bit fields, and BitPosition
            // keeps the low byte. Status bit 128 sets IsNotNull, bit 2 sets IsDropped and bit 16
            // sets IsUniqueifier.
            var column = new PhysicalColumn
            {
                RowsetColumnId = columnId, ColumnId = columnId, TypeId = typeId, MaxLength = maxLength,
                Precision = precision, Scale = scale, IsNotNull = (status & 128) != 0,
                LeafOffset = (short)(row.I32(44) & 0xFFFF), NullBit = (short)(row.I32(48) & 0xFFFF),
                BitPosition = row.I16(52) & 255, IsDropped = (status & 2) != 0, IsUniqueifier = (status & 16) != 0,
                CollationId = row.I32(32),
            };
            // Columns whose rowset id has no rowset row are kept in OrphanLayouts rather than
            // dropped. In both branches the first row seen for a RowsetColumnId is kept and later
            // duplicates are ignored.
            if (rowset == null)
            {
                if (!catalog.OrphanLayouts.TryGetValue(rowsetId, out var orphan))
                    catalog.OrphanLayouts[rowsetId] = orphan = new List<PhysicalColumn>();
                if (orphan.All(c => c.RowsetColumnId != columnId))
                    orphan.Add(column);
            }
            else if (rowset.Columns.All(c => c.RowsetColumnId != columnId))
            {
                rowset.Columns.Add(column);
            }
        }

        // index key columns
        var indexColumns = new Dictionary<(int, int), SortedDictionary<int, (int, bool, bool)>>();
        foreach (var (entry, _) in ResolveCatalog(db, catalog, SystemObjectIds.SysIsCols, ct))
        {
            var row = entry.Row;
            var status = row.I32(16);
            // Only rows with status bit 2 set count as key columns. Entries are grouped by (object
            // id, index id) and sorted by the value at column 12; each holds the value at column
            // 20 and two flags from status bits 4 and 16.
            if ((status & 2) == 0) continue;
            var key = (row.I32(4), row.I32(8));
            if (!indexColumns.TryGetValue(key, out var keyColumns))
                indexColumns[key] = keyColumns = new SortedDictionary<int, (int, bool, bool)>();
            keyColumns[row.I32(12)] = (row.I32(20), (status & 4) != 0, (status & 16) != 0);
        }

        // indexes
        var indexes = new List<SqlIndex>();
        foreach (var (entry, _) in ResolveCatalog(db, catalog, SystemObjectIds.SysIdxStats, ct))
        {
            var row = entry.Row;
            var status = row.I32(12);
            // Skips rows that have status bit 256 set or bit 1 clear. An index without key column
            // rows still gets an empty key list instead of null, so later code can enumerate it.
            if ((status & 256) != 0 || (status & 1) == 0) continue;
            var objectId = row.I32(4);
            var indexId = row.I32(8);
            indexColumns.TryGetValue((objectId, indexId), out var keys);
            indexes.Add(new SqlIndex(objectId, indexId, row.NVar(0, 3), row.U8(21), (status & 8) != 0,
                (status & 32) != 0, (status & 64) != 0, keys?.Values.ToList() ?? new List<(int, bool, bool)>()));
        }

        // Objects flagged IsMsShipped are left out. An id absent from this map is handled below in
        // one of two ways: skipped when it has an object row, or treated as unknown when it has
        // none.
        var userObjects = catalog.Objects.Values.Where(o => !o.IsMsShipped).ToDictionary(o => o.ObjectId);
        var lob = new LobReader(db, 2147483648L);

        // module definitions
        foreach (var (entry, _) in ResolveCatalog(db, catalog, SystemObjectIds.SysObjValues, ct))
        {
            var row = entry.Row;
            // Only rows with 1 in the byte at column 4 and 0 in the 32-bit value at column 13 are
            // read as module text.
            if (row.U8(4) != 1 || row.I32(13) != 0) continue;
            var objectId = row.I32(5);
            bool known = userObjects.TryGetValue(objectId, out var obj);
            // A shipped object has an object row but no userObjects entry, so it is skipped. An id
            // with no object row continues as unknown and is named from its own text. Known
            // objects are kept only for the listed type codes.
            if (!known && catalog.Objects.ContainsKey(objectId)) continue;
            if (known && obj!.Type is not ("C" or "D" or "P" or "R" or "V"
                    or "<F-type>" or "<I-type>" or "<T-type-1>" or "<T-type-2>")) continue;

            var record = entry.Rec;
            // The record needs at least two variable columns. Column 1 holds the definition, read
            // directly when in row and through the LobReader when complex; column 0 holds the
            // header read below.
            if (record.VarCount < 2) continue;
            byte[]? data = !record.IsComplex(1)
                ? record.VarColumn(entry.Page, 1).ToArray()
                : lob.ReadInRowRoot(record.VarColumn(entry.Page, 1)).Data;
            // A null result only produces a finding for known objects; rows of unknown ids are
            // dropped without one.
            if (data == null)
            {
                if (known)
                    catalog.Findings.Add(Severity.Warning, "MODULE-001", obj!.Name,
                        "Module definition could not be read.", default);
                continue;
            }

            var header = record.VarColumn(entry.Page, 0);
            // The header gives an encoding code only when it has at least 6 bytes and starts with
            // 56; the code is then the int at bytes 2–5, otherwise 0. Code 2 decodes as Latin-1.
            // Any other code uses UTF-16 for even byte counts and Latin-1 for odd ones, so 11
            // bytes always decode as Latin-1.
            int encoding = header.Length >= 6 && header[0] == 56 ? BitConverter.ToInt32(header.Slice(2, 4)) : 0;
            string text = encoding == 2
                ? Encoding.Latin1.GetString(data)
                : data.Length % 2 == 0 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);

            if (!known)
            {
                // Several rows can carry one module's text, joined in the order ResolveCatalog
                // returned them. For an unknown object, the first row must match ModuleHeader, and
                // each later row with the same id is appended to its Definition. A chunk that
                // finds no module and fails the header match is dropped, so the next chunk is
                // tested against the header again.
                int existing = catalog.Modules.FindIndex(m => m.ObjectId == objectId);
                if (existing >= 0)
                {
                    catalog.Modules[existing] = catalog.Modules[existing] with
                    {
                        Definition = catalog.Modules[existing].Definition + text,
                    };
                    continue;
                }
                var match = ModuleHeader.Match(text);
                if (!match.Success) continue;
                // The upper-cased keyword captured by group 1 picks the type code; any keyword not
                // listed falls through to the default.
                string type = match.Groups[1].Value.ToUpperInvariant() switch
                {
                    "<keyword-1>" => "<module-type-1>",
                    "<keyword-2>" => "<F-type>",
                    "<keyword-3>" => "<T-type-2>",
                    _ => "<module-type-2>",
                };
                // When group 2 did not match, the schema defaults to "dbo". The parent id is -1
                // only for the third listed type code, and the property is always 0.
                catalog.Modules.Add(new SqlModule(objectId,
                    match.Groups[2].Success ? Unbracket(match.Groups[2].Value) : "dbo",
                    Unbracket(match.Groups[3].Value), type, type == "<T-type-2>" ? -1 : 0, text, 0));
            }
            else
            {
                var owner = obj!;
                int existing = catalog.Modules.FindIndex(m => m.ObjectId == owner.ObjectId);
                // Known objects take their schema from catalog.Schemas and fall back to "dbo",
                // without SchemaName's synthetic names. Property is kept only for the two listed
                // types. When the module already exists, the new record replaces it but carries
                // the earlier text plus this chunk.
                var schema = catalog.Schemas.TryGetValue(owner.SchemaId, out var schemaName) ? schemaName : "dbo";
                var module = new SqlModule(owner.ObjectId, schema, owner.Name, owner.Type, owner.ParentId, text,
                    owner.Type is "<property-type-1>" or "<property-type-2>" ? owner.Property : 0);
                if (existing >= 0)
                    catalog.Modules[existing] = module with { Definition = catalog.Modules[existing].Definition + text };
                else
                    catalog.Modules.Add(module);
            }
        }

        // foreign key column references
        var fkSource = new Dictionary<int, SortedDictionary<int, (int, int)>>();
        // Class 28 rows fill fkSource and class 29 rows fill fkTarget. Both are keyed by the
        // constraint's object id and then by the ordinal at column 9, and each entry holds the
        // pair of values at columns 13 and 17.
        var fkTarget = new Dictionary<int, SortedDictionary<int, (int, int)>>();
        foreach (var (entry, _) in ResolveCatalog(db, catalog, SystemObjectIds.SysSingleObjRefs, ct))
        {
            var row = entry.Row;
            var cls = row.U8(4);
            if (cls is not (28 or 29)) continue;
            var refsByObject = cls == 28 ? fkSource : fkTarget;
            var id = row.I32(5);
            if (!refsByObject.TryGetValue(id, out var refs))
                refsByObject[id] = refs = new SortedDictionary<int, (int, int)>();
            refs[row.I32(9)] = (row.I32(13), row.I32(17));
        }
        foreach (var fk in userObjects.Values.Where(o => o.Type == "<foreign-key-type>"))
        {
            // A constraint missing either side, or with no source entries, produces no
            // SqlForeignKey.
            if (!fkSource.TryGetValue(fk.ObjectId, out var src) || !fkTarget.TryGetValue(fk.ObjectId, out var dst) || src.Count == 0)
                continue;
            // Columns are paired by ordinal and kept only where both sides have that ordinal, so
            // source ordinals 1 and 2 with target ordinal 1 give one pair. Only the first entry of
            // each side supplies the object id passed on.
            var pairs = src.Keys.Where(dst.ContainsKey).Select(k => (src[k].Item2, dst[k].Item2)).ToList();
            catalog.ForeignKeys.Add(new SqlForeignKey(fk.ObjectId, fk.Name, src.Values.First().Item1,
                dst.Values.First().Item1, pairs));
        }

        // database files
        foreach (var (entry, _) in ResolveCatalog(db, catalog, SystemObjectIds.SysPruFiles, ct))
        {
            var row = entry.Row;
            // Rows with 1 or 2 in the byte at column 21 are skipped. RemoveAll before Add keeps
            // only the last row read for each file id.
            if (row.U8(21) is 1 or 2) continue;
            var file = new SqlDatabaseFile(row.I32(8), row.U8(20), row.I32(12), new Guid(row.Bytes(54, 16)),
                row.NVar(0, 10), row.NVar(1, 11), row.I32(22));
            catalog.DatabaseFiles.RemoveAll(f => f.FileId == file.FileId);
            catalog.DatabaseFiles.Add(file);
        }

        // table types
        foreach (var obj in catalog.Objects.Values.Where(o => o.Type == "<table-type-type>" && o.ObjectId > 0))
        {
            // Only objects whose name matches the pattern and which have declared columns become
            // table types. Group 1 becomes the name, the schema is always "dbo", and only primary
            // key and unique constraint indexes are attached.
            var match = Regex.Match(obj.Name, "<table-type-name-pattern>");
            if (!match.Success || !columns.TryGetValue(obj.ObjectId, out var cols) || cols.Count == 0) continue;
            var tableType = new SqlTable
            {
                ObjectId = obj.ObjectId, Schema = "dbo", Name = match.Groups[1].Value, Columns = cols.Values.ToList(),
            };
            tableType.Indexes.AddRange(indexes.Where(i => i.ObjectId == obj.ObjectId && (i.IsPrimaryKey || i.IsUniqueConstraint)));
            catalog.TableTypes.Add(tableType);
        }

        // user tables
        foreach (var obj in catalog.Objects.Values.Where(o => o.IsUserTable))
        {
            // Every object flagged IsUserTable gets a table even without columns or rowsets. Those
            // gaps are repaired by ResolveMaterialized or reported by the findings below.
            var table = new SqlTable
            {
                ObjectId = obj.ObjectId, Name = obj.Name, Schema = SchemaName(obj.SchemaId),
                Columns = columns.TryGetValue(obj.ObjectId, out var cols) ? cols.Values.ToList() : new List<SqlColumn>(),
            };
            foreach (var rowset in catalog.Rowsets.Values.Where(r => r.ObjectId == obj.ObjectId))
            {
                // ToList copies the column list because the loop writes back into rowset.Columns
                // by index, which would invalidate an enumerator over the same List. For each
                // matching column id, the declared type id, length, precision and scale replace
                // the physical ones; offsets and null bit are kept.
                foreach (var physical in rowset.Columns.ToList())
                {
                    var declared = table.Columns.FirstOrDefault(c => c.ColumnId == physical.RowsetColumnId);
                    if (declared == null) continue;
                    rowset.Columns[rowset.Columns.IndexOf(physical)] = physical with
                    {
                        TypeId = declared.TypeId, MaxLength = declared.MaxLength,
                        Precision = declared.Precision, Scale = declared.Scale,
                    };
                }
                table.Rowsets.Add(rowset);
            }
            table.Indexes.AddRange(indexes.Where(i => i.ObjectId == obj.ObjectId).OrderBy(i => i.IndexId));
            // ResolveMaterialized may return a new SqlTable, so the result is reassigned before it
            // is stored, and the findings check the reconciled table.
            table = ResolveMaterialized(table, catalog);
            catalog.Tables[obj.ObjectId] = table;
            if (table.Columns.Count == 0)
                catalog.Findings.Add(Severity.Error, "TABLE-001", table.FullName,
                    "No column definitions were found for this table.", default);
            if (table.DataRowset == null)
                catalog.Findings.Add(Severity.Error, "TABLE-002", table.FullName,
                    "No data rowset was found for this table.", default);
        }

        // tables that are only referenced by indexes or constraints
        var referencedIds = indexes.Where(i => i.IndexId is 0 or 1).Select(i => i.ObjectId)
            .Concat(catalog.Objects.Values
                .Where(o => o.Type is "<property-type-1>" or "<property-type-2>" or "<constraint-type>"
                                or "<constraint-type-2>" or "<foreign-key-type>"
                            && o.ParentId != 0)
                .Select(o => o.ParentId))
            .Distinct().ToList();
        // Candidate ids come from indexes with id 0 or 1 and from the parent ids of the listed
        // constraint types. Distinct prevents the same table from being built twice.
        foreach (var id in referencedIds)
        {
            // Skips ids below 100, ids that have an object row, and ids with declared columns; the
            // last group is handled by the columns-only loop further down.
            if (id < 100 || catalog.Objects.ContainsKey(id) || columns.ContainsKey(id)) continue;
            SqlTable table;
            // A name from the system index keys is used unless an object with that name and schema
            // id already exists, in which case the id is skipped. Otherwise a name is inferred
            // from index names, and with no inference the id is dropped. Tables built here get
            // indexes but no columns or rowsets.
            if (catalog.IndexedNames.TryGetValue(id, out var indexed))
            {
                var (indexedName, indexedSchema) = indexed;
                if (catalog.Objects.Values.Any(o => o.Name.Equals(indexedName, StringComparison.OrdinalIgnoreCase) && o.SchemaId == indexedSchema))
                    continue;
                table = new SqlTable
                {
                    ObjectId = id, Name = indexedName, Schema = SchemaName(indexedSchema), DefinitionSource = "index-key",
                };
            }
            else
            {
                var inferred = InferNameFromIndexes(indexes, id);
                if (inferred == null) continue;
                table = new SqlTable
                {
                    ObjectId = id, Schema = "<inferred-schema>", Name = inferred.Value.Name,
                    DefinitionSource = "index-name(" + inferred.Value.Source + ")",
                };
            }
            table.Indexes.AddRange(indexes.Where(i => i.ObjectId == id).OrderBy(i => i.IndexId));
            catalog.Tables[id] = table;
            catalog.Findings.Add(Severity.Warning, "TABLE-003", table.FullName,
                "The table has no catalog row; its name was taken from index metadata.", default);
        }

        // Setting this variable to "1" writes counts and samples of the name recovery state to
        // standard error; the catalog itself is not changed.
        if (Environment.GetEnvironmentVariable("LORREVEX_DEBUG_CATALOG") == "1")
        {
            var unnamed = columns.Keys.Where(k => k >= 100 && !catalog.Objects.ContainsKey(k)).ToList();
            Console.Error.WriteLine(
                $"[catalog] indexed names={catalog.IndexedNames.Count}, column-only objects={unnamed.Count}, " +
                $"resolved by index key={unnamed.Count(catalog.IndexedNames.ContainsKey)}, " +
                $"indexed names without object={catalog.IndexedNames.Keys.Count(k => !catalog.Objects.ContainsKey(k))}, " +
                $"index pages db2={db.PagesOf((2L << 48) | 0x220000L).Count()}, " +
                $"index pages db3={db.PagesOf((3L << 48) | 0x220000L).Count()}");
            Console.Error.WriteLine("[catalog] column-only ids: " + string.Join(",", unnamed.Take(8)) +
                "; indexed names: " + string.Join(",", catalog.IndexedNames.Take(6).Select(kv => kv.Key + "=" + kv.Value.Name)));
        }

        // tables known only from their column rows
        foreach (var (objectId, cols) in columns)
        {
            // Builds a table for each object id that has declared columns but no object row,
            // except ids below 100. The name comes from IndexedNames when no existing object has
            // the same name and schema, otherwise from InferNameFromIndexes, otherwise
            // "table_{id}". DefinitionSource records which of these paths was taken.
            if (objectId < 100 || catalog.Objects.ContainsKey(objectId) || cols.Count == 0) continue;
            bool named = catalog.IndexedNames.TryGetValue(objectId, out var indexed)
                && !catalog.Objects.Values.Any(o => o.Name.Equals(indexed.Name, StringComparison.OrdinalIgnoreCase) && o.SchemaId == indexed.SchemaId);
            var inferred = named ? null : InferNameFromIndexes(indexes, objectId);
            var table = new SqlTable
            {
                ObjectId = objectId,
                Schema = named ? SchemaName(indexed.SchemaId) : "<inferred-schema>",
                Name = named ? indexed.Name : inferred?.Name ?? $"table_{objectId}",
                Columns = cols.Values.ToList(),
                DefinitionSource = named ? "index-key+columns"
                    : inferred.HasValue ? "index-name:" + inferred.Value.Source : "columns-only",
            };
            // With no rowset row to go by, one partition-1 rowset with id 0 and index id 0 is
            // filled with a layout that LayoutBuilder builds from the declared columns. The id is
            // added to NamelessTables even when a name was recovered.
            var rowset = new Rowset { RowsetId = 0, ObjectId = objectId, IndexId = 0, PartitionNumber = 1 };
            rowset.Columns.AddRange(LayoutBuilder.ForTable(table));
            table.Rowsets.Add(rowset);
            catalog.Tables[objectId] = table;
            catalog.NamelessTables.Add(objectId);
        }

        return catalog;
    }

    /// <summary>Derives a table name from the names of the table's indexes.</summary>
    private static (string Name, string Source)? InferNameFromIndexes(List<SqlIndex> indexes, int objectId)
    {
        // Indexes are tried in IndexId order, and the first name that yields a candidate wins.
        foreach (var index in indexes.Where(i => i.ObjectId == objectId && !string.IsNullOrEmpty(i.Name)).OrderBy(i => i.IndexId))
        {
            string name = index.Name;
            foreach (var prefix in new[] { "<index-prefix-1>", "<index-prefix-2>" })
            {
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                int sep = name.IndexOf("<separator>", prefix.Length, StringComparison.Ordinal);
                // Separators at position 4 or earlier are rejected. The candidate is the text
                // between the prefix and the separator, returned with "_" and the object id
                // appended.
                if (sep <= 4) continue;
                string candidate = name.Substring(prefix.Length, sep - prefix.Length);
                if (IsPlainIdentifier(candidate))
                    return ($"{candidate}_{objectId}", name);
            }
            foreach (var prefix in new[] { "<index-prefix-3>", "<constraint-type>" })
            {
                // This group uses everything after the prefix. It rejects names starting with the
                // first prefix of the group above, needs at least two characters after the prefix
                // and a leading letter, and returns the candidate without the object id.
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("<index-prefix-1>", StringComparison.OrdinalIgnoreCase)
                    || name.Length <= prefix.Length + 1) continue;
                string candidate = name.Substring(prefix.Length);
                if (IsPlainIdentifier(candidate) && char.IsLetter(candidate[0]))
                    return (candidate, name);
            }
        }
        // Callers treat null by skipping the id or by falling back to a generated name.
        return null;
    }

    /// <summary>Collects object names from committed leaf keys of the system index pages of database ids 2 and 3
    /// into catalog.IndexedNames (object id -> name and schema id).</summary>
    private static void ResolveSysIndexKeys(SqlDatabase db, DatabaseCatalog catalog, CancellationToken ct)
    {
        // One buffer serves every page because each key's name is copied into a new string before
        // the next page is read.
        var buf = new byte[Page.Size];
        foreach (int dbId in new[] { 2, 3 })
        {
            // Puts the database id in the top 16 bits above a fixed low part. Only level-0 index
            // pages whose header carries this same id, and whose file reports them Valid, are
            // read.
            long sidxAu = ((long)dbId << 48) | 0x220000L;
            foreach (var pageId in db.PagesOf(sidxAu))
            {
                ct.ThrowIfCancellationRequested();
                if (!db.TryReadPage(pageId, buf)) continue;
                var h = PageHeader.Parse(buf);
                if (h.Type != PageType.Index || h.Level != 0 || h.AllocationUnitId != sidxAu) continue;
                if (db.FileById(pageId.FileId)?.StateOf(pageId.Page) != PageState.Valid) continue;
                for (int i = 0; i < h.SlotCount; i++)
                {
                    int off = SlotArray.Offset(buf, i);
                    // Skips offsets inside the page header and offsets with fewer than 14 bytes
                    // left; those 14 bytes cover the fields read below up to the first end offset.
                    if (off < PageHeader.Size || off + 14 > Page.Size) continue;
                    byte st = buf[off];
                    // Bits 1–3 of the status byte must equal 3 and bit 0x20 must be set; any other
                    // slot is ignored.
                    if ((st & 0x0E) != 0x06 || (st & 0x20) == 0) continue;
                    int schemaId;
                    int objectId;
                    // The two database ids store the commit flag at different offsets, byte 1
                    // before the schema id or byte 5 after it, while the object id is at offset 6 in
                    // both.
                    if (dbId == 2)
                    {
                        if (buf[off + 1] != 0) continue;                     // committed
                        schemaId = BitConverter.ToInt32(buf, off + 2);
                        objectId = BitConverter.ToInt32(buf, off + 6);
                    }
                    else
                    {
                        schemaId = BitConverter.ToInt32(buf, off + 1);
                        if (buf[off + 5] != 0) continue;                     // committed
                        objectId = BitConverter.ToInt32(buf, off + 6);
                    }
                    // The key must have exactly one variable column. Its end offset, with the top
                    // bit masked, is relative to the record, and the name runs from byte 14 to
                    // that end as UTF-16. An end offset of 30 therefore gives 16 bytes, which is 8
                    // characters; odd or empty lengths are rejected.
                    if (BitConverter.ToUInt16(buf, off + 10) != 1) continue;          // single variable column
                    int end = off + (BitConverter.ToUInt16(buf, off + 12) & 0x7FFF);
                    int start = off + 14;
                    if (end <= start || end > Page.Size || (end - start) % 2 != 0) continue;
                    string name = Encoding.Unicode.GetString(buf, start, end - start);
                    // Schema ids must lie in 1 to 32767. A later key for the same object id
                    // overwrites an earlier one, including across the two database ids.
                    if (IsPlainIdentifier(name) && schemaId > 0 && schemaId <= 32767)
                        catalog.IndexedNames[objectId] = (name, schemaId);
                }
            }
        }
    }

    /// <summary>Reads the catalog like <see cref="Read"/>, additionally including ghost records of catalog pages.</summary>
    public static DatabaseCatalog ReadWithDeleted(SqlDatabase db, CancellationToken ct = default)
    {
        // The flag is ThreadStatic, so Read calls on other threads are unaffected. ResolveCatalog
        // builds its lists eagerly, so the flag is only read inside this call, and finally clears
        // it even when Read throws.
        _includeGhostRecords = true;
        try { return Read(db, ct); }
        finally { _includeGhostRecords = false; }
    }

    /// <summary>A catalog record together with the page it was read from.</summary>
    internal readonly struct CatalogRec
    {
        /// <summary>
        /// Keeps a reference to the page buffer. ResolveCatalog allocates a fresh buffer per page,
        /// so records from different pages keep their own bytes. Row builds a new SysRow on every
        /// access.
        /// </summary>
        public readonly byte[] Page;
        public readonly ParsedRecord Rec;
        public CatalogRec(byte[] page, ParsedRecord rec) { Page = page; Rec = rec; }
        public SysRow Row => new(Page, Rec);
    }

    /// <summary>Ghost data records of a page plus data records carved from the space not covered by slots.</summary>
    private static IEnumerable<ParsedRecord> DeletedRecordsOfPage(byte[] page, PageHeader h, int minFixedEnd)
    {
        // Records may lie only below both the free-data offset and the slot array; with 10 slots,
        // the array starts 20 bytes before the page end.
        var slotTop = Page.Size - 2 * h.SlotCount;
        var top = Math.Min(h.FreeData, slotTop);
        var regions = new List<(int start, int endEx)>();
        for (int i = 0; i < h.SlotCount; i++)
        {
            int off = SlotArray.Offset(page, i);
            if (off == 0) continue;
            var rec = RecordReader.TryParse(page, off, top);
            if (rec == null) continue;
            // Every parsed slot marks its bytes as taken, whether or not it is yielded, so carving
            // only looks at the gaps. Slot records are yielded only when they are ghost data
            // records whose fixed part reaches minFixedEnd.
            regions.Add((off, off + rec.Length));
            bool include = rec.IsGhost && (rec.Kind == RecordKind.Data || rec.Kind == RecordKind.GhostData);
            if (include && rec.FixedEnd >= minFixedEnd) yield return rec;
        }
        regions.Sort();
        // Regions are sorted by start, and the empty region at slotTop makes the final gap run up
        // to the slot array.
        regions.Add((slotTop, slotTop));   // also scan the tail

        // For each gap, detect embedded data records using the record status bits.
        int cursor = PageHeader.Size;
        foreach (var (start, endEx) in regions)
        {
            // Each candidate needs at least 9 bytes before the next region. Its status byte must
            // have bit 0x10 or 0x20 set, must have neither 0x80 nor 0x01, and its kind from bits
            // 1–3 must be data or ghost data. After a parse, the scan jumps past that record.
            for (int i = cursor; i + 9 <= Math.Min(start, slotTop); i++)
            {
                byte st = page[i];
                if ((st & 0x30) == 0 || (st & 0x81) != 0) continue;
                var kind = (RecordKind)((st >> 1) & 0x07);
                if (kind != RecordKind.Data && kind != RecordKind.GhostData) continue;
                var rec = RecordReader.TryParse(page, i, Math.Min(start, slotTop));
                if (rec == null || rec.FixedEnd < minFixedEnd) continue;
                yield return rec; i += rec.Length - 1;
            }
            // Max keeps the cursor from moving back when a region lies inside an earlier one.
            cursor = Math.Max(cursor, endEx);
        }
    }

    /// <summary>Reads all data records of one system table with the LSN of their page and records page statistics and findings.</summary>
    private static IEnumerable<(CatalogRec Entry, Lsn Lsn)> ResolveCatalog(SqlDatabase db, DatabaseCatalog catalog, int objectId, CancellationToken ct)
    {
        string tableName = SystemObjectIds.Names[objectId];
        int minFixedEnd = SystemObjectIds.MinFixedEnd[objectId];
        int rows = 0;
        int pages = 0;
        int skipped = 0;
        var result = new List<(CatalogRec, Lsn)>();
        // An allocation unit belongs to the system table when bits 16–47 hold its object id and
        // the top 16 bits are 0 or 1. ToList snapshots the matching ids before any page is read.
        foreach (var au in db.AllocationUnits.Where(a => (int)((a >> 16) & 0xFFFFFFFFL) == objectId && (a >> 48) is 0 or 1).ToList())
        {
            foreach (var pageId in db.PagesOf(au))
            {
                ct.ThrowIfCancellationRequested();
                var page = new byte[Page.Size];
                if (!db.TryReadPage(pageId, page))
                {
                    skipped++;
                    continue;
                }
                var h = PageHeader.Parse(page);
                // Pages that are not data or not leaf level are passed over without counting as
                // skipped. Only read failures and pages whose state is neither Valid nor
                // ChecksumError are counted; a null state for an unknown file counts too.
                if (h.Type != PageType.Data || h.Level != 0) continue;
                var state = db.FileById(pageId.FileId)?.StateOf(pageId.Page);
                if (state is not (PageState.Valid or PageState.ChecksumError))
                {
                    skipped++;
                    continue;
                }
                pages++;
                // Ghost and carved records are each inserted at the front, so all of them come
                // before every live record, and Read's loops that overwrite by key let live rows
                // win. Each Insert(0) shifts the whole list.
                if (_includeGhostRecords)
                    foreach (var rec in DeletedRecordsOfPage(page, h, minFixedEnd))
                        result.Insert(0, (new CatalogRec(page, rec), h.Lsn));
                foreach (var rec in PageRecords(page, h))
                {
                    // Live records must be non-ghost data records whose fixed part reaches the
                    // table's minimum, which screens out rows too short for the fixed fields read
                    // later. Only these count as rows.
                    if (rec.IsGhost || rec.Kind != RecordKind.Data || rec.FixedEnd < minFixedEnd) continue;
                    result.Add((new CatalogRec(page, rec), h.Lsn));
                    rows++;
                }
            }
        }
        // Statistics are stored by system table name, replacing any earlier entry. No readable
        // page yields a Critical finding; skipped pages alongside at least one readable page yield
        // an Error.
        catalog.SystemTableStats[tableName] = (rows, pages, skipped);
        if (pages == 0)
            catalog.Findings.Add(Severity.Critical, "CATALOG-001", tableName,
                "No readable pages were found for system table " + tableName + ".", default);
        else if (skipped > 0)
            catalog.Findings.Add(Severity.Error, "CATALOG-002", tableName,
                $"{skipped} pages of system table {tableName} could not be read or failed validation.", default);
        return result;
    }

    /// <summary>Records of all slots of a page that parse.</summary>
    public static IEnumerable<ParsedRecord> PageRecords(byte[] page, PageHeader h)
    {
        // Uses the same upper bound as DeletedRecordsOfPage. Slots with offset 0 are empty, and
        // records that fail to parse are dropped silently.
        var top = Math.Min(h.FreeData, Page.Size - 2 * h.SlotCount);
        for (int i = 0; i < h.SlotCount; i++)
        {
            int off = SlotArray.Offset(page, i);
            if (off == 0) continue;
            var rec = RecordReader.TryParse(page, off, top);
            if (rec != null) yield return rec;
        }
    }

    // Plain identifier: not empty, 128 characters or less, no control or replacement characters.
    private static bool IsPlainIdentifier(string s) =>
        !string.IsNullOrEmpty(s) && s.Length <= 128 && !s.Any(c => char.IsControl(c) || c == '\uFFFD');

    /// <summary>Reconciles declared and physical columns: builds columns from the data rowset when none are declared,
    /// or rebuilds the physical layout from the declared columns when the rowset is missing or incomplete.</summary>
    internal static SqlTable ResolveMaterialized(SqlTable t, DatabaseCatalog catalog)
    {
        var derived = t.DataRowset;
        // Dropped and uniqueifier columns are excluded before the physical columns are counted and
        // compared.
        var derivedCols = derived?.Columns.Where(c => !c.IsDropped && !c.IsUniqueifier).ToList() ?? new List<PhysicalColumn>();
        // With no declared columns but some physical ones, columns are named in rowset column id
        // order, so ids 3, 1 and 2 become C1 for id 1, C2 for id 2 and C3 for id 3. Nullability
        // comes from IsNotNull; identity, computed and default settings stay unset.
        if (t.Columns.Count == 0 && derivedCols.Count > 0)
        {
            int ordinal = 0;
            var derivedColumns = derivedCols.OrderBy(c => c.RowsetColumnId).Select(c =>
            {
                return new SqlColumn
                {
                    ColumnId = c.RowsetColumnId, Name = $"C{++ordinal}", TypeId = c.TypeId,
                    MaxLength = c.MaxLength, Precision = c.Precision, Scale = c.Scale,
                    CollationId = c.CollationId, IsNullable = !c.IsNotNull,
                };
            }).ToList();
            var orphanDerived = new SqlTable
            {
                ObjectId = t.ObjectId, Schema = t.Schema, Name = t.Name, Columns = derivedColumns,
                DefinitionSource = "orphan-rowset",
            };
            orphanDerived.Indexes.AddRange(t.Indexes);
            orphanDerived.Rowsets.AddRange(t.Rowsets);
            catalog.Findings.Add(Severity.Warning, "LAYOUT-006", t.FullName,
                $"No column definitions found; the table is formed from the data rowset with {derivedColumns.Count} columns ({derivedColumns.Count} active, dropped columns excluded).",
                default);
            return orphanDerived;
        }
        // Computed columns are left out of the declared count. With 5 declared columns of which 1
        // is computed, the count is 4, and a data rowset with 3 remaining physical columns
        // triggers the rebuild.
        int declared = t.Columns.Count(c => !c.IsComputed);

        if (t.Columns.Count > 0 && (derived == null || derivedCols.Count < declared))
        {
            var layout = LayoutBuilder.ForTable(t);
            // A new rowset gets index id 1 when an index with id 1 and type 1 exists, otherwise 0.
            // An existing rowset is cleared and refilled in place, which also changes the object
            // stored in catalog.Rowsets.
            if (derived == null)
            {
                derived = new Rowset
                {
                    RowsetId = 0, ObjectId = t.ObjectId,
                    IndexId = t.Indexes.Any(i => i.IndexId == 1 && i.Type == 1) ? 1 : 0, PartitionNumber = 1,
                };
                t.Rowsets.Add(derived);
            }
            derived.Columns.Clear();
            derived.Columns.AddRange(layout);
            catalog.Findings.Add(Severity.Warning, "LAYOUT-001", t.FullName,
                "Derived columns: the physical layout was rebuilt from the declared columns.",
                default);
            return new SqlTable
            {
                ObjectId = t.ObjectId, Schema = t.Schema, Name = t.Name, Columns = t.Columns,
                DefinitionSource = "derived-rowset",
            }.WithParts(t.Indexes, t.Rowsets);
        }
        return t;
    }

    /// <summary>Reads entry <paramref name="index"/> of an identity value block (last, increment, seed).</summary>
    private static decimal? IdentityValue(byte[]? data, int index)
    {
        // The value size is (length−1)/3: 13 bytes give 4-byte values, so index 1 reads bytes 4–7,
        // and 25 bytes give 8-byte values. Blocks under 4 bytes, or with a size other than 1, 2, 4
        // or 8, yield null.
        if (data == null || data.Length < 4) return null;
        int size = (data.Length - 1) / 3;
        if (size is not (1 or 2 or 4 or 8) || (index + 1) * size > data.Length) return null;
        var span = data.AsSpan(index * size, size);
        // One-byte values are read unsigned; wider ones are read as signed integers through
        // BitConverter.
        long value = size switch
        {
            1 => span[0],
            2 => BitConverter.ToInt16(span),
            4 => BitConverter.ToInt32(span),
            _ => BitConverter.ToInt64(span),
        };
        return value;
    }

    /// <summary>Decodes an 8-byte datetime (time in 1/300 s, days since 1900-01-01).</summary>
    internal static DateTime? ReadDateTime(ReadOnlySpan<byte> bytes)
    {
        int time = BitConverter.ToInt32(bytes);
        int days = BitConverter.ToInt32(bytes[4..]);
        // Gives null for days outside the accepted range, for negative times, and for times above
        // 25920000 ticks, which at 300 ticks per second is 86400 seconds. Ticks become
        // milliseconds by ×10/3 with rounding: 1 tick gives 3 ms and 300 ticks give 1000 ms.
        if (days < -53690 || days > 2958463 || time < 0 || time > 25920000) return null;
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(time * 10d / 3d));
    }

    internal static string Unbracket(string name)
    {
        // Only the leading bracket is checked, and the last character is dropped along with it, so
        // "[Orders]" becomes "Orders".
        if (!name.StartsWith('[')) return name;
        return name.Substring(1, name.Length - 2);
    }
}
