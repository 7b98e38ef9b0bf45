using System.Data;
using System.Data.SqlTypes;
using LorreVex.Engine.Catalog;
using LorreVex.Engine.Records;

namespace LorreVex.Export.Database;

/// <summary>
/// The rows of one table waiting for a bulk load: one column per stored column of the recovered
/// table (computed and rowversion columns are left to the server), values in the form
/// SqlBulkCopy takes.
/// </summary>
internal sealed class LoadTable
{
    private readonly List<int> _sources = new();
    private readonly List<SqlColumn> _columns = new();

    public DataTable Rows { get; } = new();
    public IEnumerable<string> ColumnNames => _columns.Select(c => c.Name);
    public IReadOnlyList<SqlColumn> Columns => _columns;

    public LoadTable(TableRecoveryItem item)
    {
        for (var i = 0; i < item.Columns.Count; i++)
        {
            var column = item.Columns[i].Column;
            if (column.IsComputed || column.TypeId == SqlTypeId.Timestamp) continue;
            _sources.Add(i);
            _columns.Add(column);
            Rows.Columns.Add(column.Name, typeof(object));
        }
    }

    /// <summary>Queues the row; returns why it cannot be loaded when a NOT NULL column has no value, else null.</summary>
    public string? Add(RecoveredRow row)
    {
        var values = new object[_columns.Count];
        for (var k = 0; k < values.Length; k++)
        {
            var i = _sources[k];
            values[k] = row.States[i] == ValueState.Ok ? Value(row.Values[i]) : DBNull.Value;
            if (values[k] is DBNull && !_columns[k].IsNullable)
                return $"{_columns[k].Name} has no value ({row.States[i]}), but the column is NOT NULL";
        }
        Rows.Rows.Add(values);
        return null;
    }

    private static object Value(object? value) => value switch
    {
        null => DBNull.Value,
        SqlVariantValue variant => variant.Value ?? DBNull.Value,
        BigDecimalValue big => SqlDecimal.Parse(big.Text),
        BinaryXmlValue xml => xml.Bytes,
        _ => value,
    };
}
