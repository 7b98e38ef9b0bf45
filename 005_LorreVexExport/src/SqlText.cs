/*
 * Turns catalog metadata and decoded record values into T-SQL text. Quote and Name bracket
 * identifiers. ColumnDefinition and IndexColumns feed CreateTable, KeyConstraints and
 * CreateIndexStatements, and IdentityReseed builds a guarded DBCC CHECKIDENT. Literal renders a
 * value as a T-SQL literal, chosen by its runtime type and the column type, while Display gives
 * plain text for the same values. Every method is static and keeps no state, and numbers and dates
 * use the invariant culture.
 */
using System.Globalization;
using System.Text;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Records;

namespace LorreVex.Export;

public static class SqlText
{
    /// <summary>
    /// Doubles each closing bracket so the name stays one bracketed identifier, e.g. a]b becomes
    /// [a]]b].
    /// </summary>
    public static string Quote(string identifier) => $"[{identifier.Replace("]", "]]")}]";

    public static string Name(SqlTable t) => $"{Quote(t.Schema)}.{Quote(t.Name)}";

    public static string ColumnDefinition(SqlColumn c)
    {
        var sql = new StringBuilder();
        sql.Append(Quote(c.Name)).Append(' ').Append(c.TypeName);
        // COLLATE is added only for text types with a nonzero collation id, and only when
        // Collations.Name returns a name.
        if (c.CollationId != 0 && (SqlTypes.IsAnsiText(c.TypeId) || SqlTypes.IsUnicode(c.TypeId)) &&
            Collations.Name(c.CollationId) is { } collation)
            sql.Append(" COLLATE ").Append(collation);
        // A missing seed becomes 1, and a missing or zero increment becomes 1, so seed null with
        // increment 0 gives IDENTITY(1,1).
        if (c.IsIdentity)
            sql.Append(" IDENTITY(").Append((c.IdentitySeed ?? 1m).ToString(CultureInfo.InvariantCulture)).Append(',')
               .Append(((c.IdentityIncrement ?? 0m) == 0m ? 1m : c.IdentityIncrement!.Value)
                       .ToString(CultureInfo.InvariantCulture))
               .Append(')');
        if (c.IsRowGuidCol)
            sql.Append(" ROWGUIDCOL");
        sql.Append(c.IsNullable ? " NULL" : " NOT NULL");
        return sql.ToString();
    }

    /// <summary>
    /// Statement is a standalone ALTER TABLE, while KeyColumns holds the quoted key column names
    /// without DESC.
    /// </summary>
    public sealed record KeyConstraint(
        string Name,
        bool IsPrimaryKey,
        bool Clustered,
        string Statement,
        string KeyColumns);

    public static List<KeyConstraint> KeyConstraints(SqlTable t)
    {
        var constraints = new List<KeyConstraint>();
        // OrderByDescending on a bool puts Type 1 (emitted as CLUSTERED) first, so a clustered key
        // precedes the nonclustered ones.
        foreach (var index in t.Indexes.Where(i => i.IsPrimaryKey || i.IsUniqueConstraint)
                     .OrderByDescending(i => i.Type == 1))
        {
            var columns = IndexColumns(t, index);
            // If no key column resolves to a table column, the list is empty and the constraint is
            // skipped rather than emitted with "()".
            if (columns.Length == 0)
                continue;

            // An unnamed key falls back to PK_ plus the table name, even when it is a unique
            // constraint.
            var name = index.Name ?? $"PK_{t.Name}";
            // Plain quoted key column names, without DESC, kept separately from the statement as
            // KeyColumns.
            var keys = string.Join(',', index.Columns.Where(x => !x.IsIncluded)
                .Select(x => t.Columns.FirstOrDefault(c => c.ColumnId == x.ColumnId))
                .Where(c => c != null).Select(c => Quote(c!.Name)));
            constraints.Add(new KeyConstraint(name,
                index.IsPrimaryKey, index.Type == 1,
                $"ALTER TABLE {Name(t)} ADD CONSTRAINT {Quote(name)} {(index.IsPrimaryKey ? "PRIMARY KEY" : "UNIQUE")} {(index.Type == 1 ? "CLUSTERED" : "NONCLUSTERED")} ({columns});",
                keys));
        }

        return constraints;
    }

    /// <summary>
    /// Joins the non-included key columns in index order and appends DESC where set. Index columns
    /// whose ColumnId matches no table column are dropped.
    /// </summary>
    private static string IndexColumns(SqlTable table, SqlIndex index) => string.Join(',', index.Columns.Where(x => !x.IsIncluded)
        .Select(x => (Column: table.Columns.FirstOrDefault(c => c.ColumnId == x.ColumnId), x.IsDescending))
        .Where(x => x.Column != null).Select(x => Quote(x.Column!.Name) + (x.IsDescending ? " DESC" : "")));

    /// <param name="createIfMissing">Wraps the statements in IF OBJECT_ID(…, N'U') IS NULL BEGIN … END, so an existing table is kept.</param>
    public static string CreateTable(SqlTable t, bool includeIndexes = true, bool createIfMissing = false)
    {
        var sql = new StringBuilder();
        if (createIfMissing)
            sql.Append("IF OBJECT_ID(N'").Append(Name(t).Replace("'", "''")).AppendLine("', N'U') IS NULL").AppendLine("BEGIN");
        sql.Append("CREATE TABLE ").Append(Name(t)).AppendLine(" (");
        // Computed columns are left out, and the remaining columns are ordered by ColumnId.
        var parts = t.Columns.Where(c => !c.IsComputed).OrderBy(c => c.ColumnId).Select(c => "    " + ColumnDefinition(c))
            .ToList();
        // Key constraints are written inline as CONSTRAINT clauses in index-list order, not as the
        // separate ALTER statements that KeyConstraints builds.
        foreach (var index in t.Indexes.Where(i => i.IsPrimaryKey || i.IsUniqueConstraint))
        {
            var columns = IndexColumns(t, index);
            if (columns.Length == 0)
                continue;
            parts.Add($"    CONSTRAINT {Quote(index.Name ?? $"PK_{t.Name}")} {(index.IsPrimaryKey ? "PRIMARY KEY" : "UNIQUE")} {(index.Type == 1 ? "CLUSTERED" : "NONCLUSTERED")} ({columns})");
        }

        // Joining with ",\n" leaves no trailing comma after the last column or constraint.
        sql.AppendLine(string.Join(",\n", parts));
        sql.AppendLine(");");
        if (includeIndexes)
            foreach (var statement in CreateIndexStatements(t))
                sql.AppendLine(statement);
        if (createIfMissing)
            sql.AppendLine("END");

        return sql.ToString();
    }

    public static string? IdentityReseed(SqlTable t)
    {
        // Takes the first identity column that has a recorded last value, and returns null when
        // there is none.
        var id = t.Columns.FirstOrDefault(c => c.IsIdentity && c.IdentityLast.HasValue);
        if (id == null) return null;
        var last = id.IdentityLast!.Value.ToString(CultureInfo.InvariantCulture);
        var table = Name(t).Replace("'", "''");
        // A missing increment counts as ascending. For last 50 ascending, the output reads "IF
        // IDENT_CURRENT(...) < 50 DBCC CHECKIDENT(..., RESEED, 50)", so the reseed runs only when
        // the current value is behind.
        var ascending = (id.IdentityIncrement ?? 1m) > 0;
        return
            $"IF IDENT_CURRENT(N'{table}') {(ascending ? "<" : ">")} {last} DBCC CHECKIDENT(N'{table}', RESEED, {last}) WITH NO_INFOMSGS;";
    }

    public static List<string> CreateIndexStatements(SqlTable t)
    {
        var statements = new List<string>();
        // Only named non-key indexes of Type 1 or 2 are scripted here, because key indexes come
        // from CreateTable or KeyConstraints.
        foreach (var index in t.Indexes.Where(i =>
                     !i.IsPrimaryKey && !i.IsUniqueConstraint && i.Type is 1 or 2 && i.Name != null))
        {
            var columns = IndexColumns(t, index);
            if (columns.Length == 0)
                continue;
            // Resolved included columns form an INCLUDE clause, which is omitted when none
            // resolve.
            var include = string.Join(',', index.Columns.Where(x => x.IsIncluded)
                .Select(x => t.Columns.FirstOrDefault(c => c.ColumnId == x.ColumnId)?.Name)
                .Where(n => n != null).Select(n => Quote(n!)));
            statements.Add(
                $"CREATE {(index.IsUnique ? "UNIQUE " : "")}{(index.Type == 1 ? "CLUSTERED" : "NONCLUSTERED")} INDEX {Quote(index.Name!)} ON {Name(t)} ({columns}){(include.Length > 0 ? $" INCLUDE ({include})" : "")};");
        }

        return statements;
    }

    public static string Literal(object? v, SqlTypeId t)
    {
        // Case order matters: SqlVariantValue is matched before the general branches, and
        // IFormattable comes after the specific numeric and date types.
        switch (v)
        {
            case null:
                return "NULL";
            case SqlVariantValue variant when variant.Value != null:
                return
                    $"CAST({Literal(variant.Value, variant.BaseType)} AS {SqlTypes.Name(variant.BaseType, variant.MaxLength == 0 ? (short)-1 : variant.MaxLength, variant.Precision, variant.Scale)})";
            case SqlVariantValue:
                return "NULL";
            case string txt:
                // Strings get an N prefix for Unicode or sql_variant columns, and embedded quotes
                // are doubled.
                return (SqlTypes.IsUnicode(t) || t == SqlTypeId.SqlVariant ? "N'" : "'") + txt.Replace("'", "''") + "'";
            case byte[] bytes:
                return bytes.Length > 0 ? "0x" + Convert.ToHexString(bytes) : "0x";
            case BinaryXmlValue bx:
                return "CAST(0x" + Convert.ToHexString(bx.Bytes) + " AS xml)";
            case bool b:
                return b ? "1" : "0";
            case Guid g:
                return "'" + g.ToString("D") + "'";
            case DateTime d:
                // Precision follows the column type: date only for date, milliseconds for
                // smalldatetime and datetime, and seven fractional digits otherwise.
                return t switch
                {
                    SqlTypeId.Date => "'" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'",
                    SqlTypeId.SmallDateTime or SqlTypeId.DateTime =>
                        "'" + d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'",
                    _ => "'" + d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "'"
                };
            case DateTimeOffset o:
                return $"'{o.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture)}'";
            case TimeSpan s:
                return $"'{s.ToString("c", CultureInfo.InvariantCulture)}'";
            case double f:
                return f.ToString("R", CultureInfo.InvariantCulture);
            case float f:
                return f.ToString("R", CultureInfo.InvariantCulture);
            case decimal m:
                return m.ToString(CultureInfo.InvariantCulture);
            case BigDecimalValue big:
                return big.Text;
            case IFormattable f:
                return f.ToString(null, CultureInfo.InvariantCulture);
            default:
                // Anything unmatched is quoted as a string literal from its ToString().
                return "'" + v.ToString()!.Replace("'", "''") + "'";
        }
    }
    /// <summary>
    /// Unlike Literal, this gives unquoted text, shows a variant's inner value, and turns null into
    /// an empty string.
    /// </summary>
    public static string Display(object? v)
    {
        switch (v)
        {
            case string txt:
                return txt;
            case byte[] bytes:
                return "0x" + Convert.ToHexString(bytes);
            case BinaryXmlValue bx:
                return "0x" + Convert.ToHexString(bx.Bytes);
            case bool b:
                return b ? "1" : "0";
            case DateTime d:
                return d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            case DateTimeOffset o:
                return o.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture);
            case TimeSpan s:
                return s.ToString("c", CultureInfo.InvariantCulture).TrimEnd('.');
            case double f:
                return f.ToString("R", CultureInfo.InvariantCulture);
            case float f:
                return f.ToString("R", CultureInfo.InvariantCulture);
            case SqlVariantValue variant:
                return Display(variant.Value);
            case IFormattable f:
                return f.ToString(null, CultureInfo.InvariantCulture);
            case null:
                return "";
            default:
                return v.ToString() ?? "";
        }
    }
}
