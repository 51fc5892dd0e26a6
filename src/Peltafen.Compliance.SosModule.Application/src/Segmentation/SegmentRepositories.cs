// The segment model of SosSegmentedInfoService.TransferSegment, .TestSegment and .StoredProcSegment: the database side (informations, data set columns, the data set's stored procedure, the segment's rows).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Peltafen.Compliance.Data;
using InfoServicesDataSet = Peltafen.Compliance.Data.InfoServices.DataSet;

namespace Peltafen.Compliance.SosModule.Segmentation
{
    /// <summary>
    /// A value of an information row, with its value type.
    /// </summary>
    public class InformationValue
    {
        private readonly object _value;

        public InformationValue(object value)
        {
            _value = value is DBNull ? null : value;
        }

        public ValueType ValueType => ValueTypes.Of(_value);

        public object GetValue() => _value;
    }

    /// <summary>
    /// A row of [Information]: the transfer's sender, payer, receiver, transaction and country codes.
    /// </summary>
    public class InformationRecord
    {
        public long InformationId { get; set; }
        public InformationValue SenderId { get; set; }
        public InformationValue PayerId { get; set; }
        public InformationValue ReceiverId { get; set; }
        public InformationValue TransactionId { get; set; }
        public InformationValue SenderCC { get; set; }
        public InformationValue ReceiverCC { get; set; }
    }

    /// <summary>
    /// Reads through a context's connection.
    /// </summary>
    public static class SegmentDbContextExtensions
    {
        /// <summary>
        /// Runs the query <paramref name="buildSql"/> makes of the information ids to read and
        /// returns its rows (none, without a query, when there is no id to read).
        /// </summary>
        public static async Task<List<InformationRecord>> FetchAllInformationAsync(this DbContext context, long[] informationIds, Func<IEnumerable<long>, string> buildSql)
        {
            var informations = new List<InformationRecord>();
            if (informationIds.Length == 0)
                return informations;

            await ReadAsync(context, buildSql(informationIds), null, reader =>
            {
                informations.Add(new InformationRecord
                {
                    InformationId = Convert.ToInt64(reader["InformationId"], CultureInfo.InvariantCulture),
                    SenderId = new InformationValue(reader["SenderId"]),
                    PayerId = new InformationValue(reader["PayerId"]),
                    ReceiverId = new InformationValue(reader["ReceiverId"]),
                    TransactionId = new InformationValue(reader["TransactionId"]),
                    SenderCC = new InformationValue(reader["SenderCC"]),
                    ReceiverCC = new InformationValue(reader["ReceiverCC"]),
                });
            });
            return informations;
        }

        /// <summary>
        /// Runs a command on the context's connection (opened for it when closed) and hands each
        /// row of its result to <paramref name="readRow"/>.
        /// </summary>
        internal static async Task ReadAsync(DbContext context, string sql, Action<DbCommand> addParameters, Action<DbDataReader> readRow, CommandType commandType = CommandType.Text)
        {
            var connection = context.Database.GetDbConnection();
            bool opened = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
                opened = true;
            }

            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.CommandType = commandType;
                command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                addParameters?.Invoke(command);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    readRow(reader);
            }
            finally
            {
                if (opened)
                    await connection.CloseAsync();
            }
        }

        internal static void AddParameter(DbCommand command, string name, object value, DbType? dbType = null, int size = 0)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            if (dbType.HasValue)
                parameter.DbType = dbType.Value;
            if (size > 0)
                parameter.Size = size;
            command.Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// Columns and rows of a data set (of the table its name gives: schema before the first dot,
    /// the rest without dots, e.g. Sos.CuentaPerson is Sos.CuentaPerson and Sos.Alyc.Operacion is
    /// Sos.AlycOperacion).
    /// </summary>
    public static class DataSetExtensions
    {
        /// <summary>
        /// Loads the data set's columns from its table when it has none.
        /// </summary>
        public static async Task Fetch(this InfoServicesDataSet dataSet, DbContext context, int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if (dataSet.Columns.Count > 0)
                return;

            int dot = dataSet.Name.IndexOf('.');
            string schema = dot < 0 ? "dbo" : dataSet.Name.Substring(0, dot);
            string table = dataSet.Name.Substring(dot + 1).Replace(".", "");

            await SegmentDbContextExtensions.ReadAsync(context,
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @table ORDER BY ORDINAL_POSITION",
                command =>
                {
                    SegmentDbContextExtensions.AddParameter(command, "@schema", schema);
                    SegmentDbContextExtensions.AddParameter(command, "@table", table);
                },
                reader =>
                {
                    var name = reader.GetString(0);
                    dataSet.Columns.Add(new Peltafen.Compliance.Data.InfoServices.DataSetColumn(name, name));
                });
        }

        /// <summary>
        /// A new row of the data set for the tenant: every column empty (DBNull), the TenantId
        /// column (when the data set has one) holding the tenant. The row is built in memory; the
        /// caller writes it through its context.
        /// </summary>
        public static DataSetRow NewRow(this InfoServicesDataSet dataSet, DbContext context, int? tenantId)
        {
            var row = new DataSetRow(dataSet);
            foreach (var column in dataSet.Columns)
                row.SetCellValue(column.ColumnName, ValueTypes.Of(column.DataType), DBNull.Value);

            if (row.Value.ContainsKey("TenantId"))
                row.SetCellValue("TenantId", ValueType.Int, (object)tenantId ?? DBNull.Value);
            return row;
        }
    }

    /// <summary>
    /// Runs the stored procedure of a data set (named as the data set) and returns its values.
    /// The EXEC runs only against SQL Server.
    /// </summary>
    public class InfoServiceManagerRepository
    {
        private readonly DbContext _context;

        public InfoServiceManagerRepository(DbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Runs [dataset.Name] with <paramref name="sqlParms"/> (each with its data type, size and
        /// assigned value) and @tenant_id, @aggregate_class, @exclude_undecided and @is_ltv; keeps
        /// the rows that meet every predicate (its left operand's column compared with its right
        /// operand), sorted on the column at <paramref name="sortColumnIndex"/>, at most
        /// <paramref name="recordLimit"/> of them (0: all).
        /// </summary>
        public async Task<DataSetValues> GetDataSetValuesAsync(InfoServicesDataSet dataset, Stack<SearchCondition> predicates, int recordLimit, AggregateClass aggregateClass, bool excludeUndecided, int? tenantId, int sortColumnIndex, bool asc, bool isLtv, List<DatabaseObject> sqlParms)
        {
            var values = new DataSetValues();
            var parameters = sqlParms.Select(p => p.Name)
                .Concat(new[] { "@tenant_id", "@aggregate_class", "@exclude_undecided", "@is_ltv" });
            string sql = "EXEC [" + dataset.Name.Replace("]", "]]") + "] " + string.Join(", ", parameters.Select(p => p + " = " + p));

            await SegmentDbContextExtensions.ReadAsync(_context, sql,
                command =>
                {
                    foreach (var parm in sqlParms)
                        SegmentDbContextExtensions.AddParameter(command, parm.Name, parm.AssignedValue, ToDbType(parm.DataType), parm.Size);
                    SegmentDbContextExtensions.AddParameter(command, "@tenant_id", tenantId, DbType.Int32);
                    SegmentDbContextExtensions.AddParameter(command, "@aggregate_class", aggregateClass.ToString(), DbType.String);
                    SegmentDbContextExtensions.AddParameter(command, "@exclude_undecided", excludeUndecided, DbType.Boolean);
                    SegmentDbContextExtensions.AddParameter(command, "@is_ltv", isLtv, DbType.Boolean);
                },
                reader =>
                {
                    if (values.Columns.Count == 0)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                            values.Columns.Add(new DataSetColumn(reader.GetName(i), reader.GetName(i), ToDataType(reader.GetFieldType(i)), false, false) { DataSet = dataset });
                    }

                    var row = new DataSetRow(dataset);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        row.SetCellValue(reader.GetName(i), ValueTypes.Of(value), value);
                    }
                    if (predicates.All(p => IsMet(p, row)))
                        values.Rows.Add(row);
                });

            if (sortColumnIndex >= 0 && sortColumnIndex < values.Columns.Count)
            {
                var name = values.Columns[sortColumnIndex].ColumnName;
                var sorted = (asc ? values.Rows.OrderBy(r => r.Value[name], CellComparer.Instance) : values.Rows.OrderByDescending(r => r.Value[name], CellComparer.Instance)).ToList();
                values.Rows.Clear();
                values.Rows.AddRange(sorted);
            }
            if (recordLimit > 0 && values.Rows.Count > recordLimit)
                values.Rows.RemoveRange(recordLimit, values.Rows.Count - recordLimit);

            return values;
        }

        private static bool IsMet(SearchCondition predicate, DataSetRow row)
        {
            if (predicate.LeftOperand == null || !row.Value.TryGetValue(predicate.LeftOperand.Name, out var cell))
                return false;

            int compared = CellComparer.Instance.Compare(cell, predicate.RightOperand);
            switch (predicate.Operator)
            {
                case ConditionOperator.Equals:
                    return compared == 0;
                case ConditionOperator.GreaterThan:
                    return compared > 0;
                case ConditionOperator.GreaterThanOrEqual:
                    return compared >= 0;
                case ConditionOperator.LessThan:
                    return compared < 0;
                case ConditionOperator.LessThanOrEqual:
                    return compared <= 0;
                default:
                    throw new NotSupportedException("Unsupported filter operator '" + predicate.Operator + "'");
            }
        }

        private static DbType ToDbType(DataType dataType)
        {
            switch (ValueTypes.Of(dataType))
            {
                case ValueType.Int: return DbType.Int32;
                case ValueType.Long: return DbType.Int64;
                case ValueType.Decimal: return DbType.Decimal;
                case ValueType.DateTime: return DbType.DateTime;
                case ValueType.Bool: return DbType.Boolean;
                default: return DbType.String;
            }
        }

        private static DataType ToDataType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    return DataType.Integer;
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return DataType.BigInt;
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return DataType.Decimal;
                case TypeCode.DateTime:
                    return DataType.DateTime;
                case TypeCode.Boolean:
                    return DataType.Boolean;
                default:
                    return DataType.VarChar;
            }
        }

        /// <summary>
        /// Orders cells: nulls first, numbers by value, anything else by its invariant text.
        /// </summary>
        private sealed class CellComparer : IComparer<object>
        {
            public static readonly CellComparer Instance = new CellComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                    return x == null ? (y == null ? 0 : -1) : 1;
                if (ValueTypes.Of(x) is ValueType.Int or ValueType.Long or ValueType.Decimal
                    && ValueTypes.Of(y) is ValueType.Int or ValueType.Long or ValueType.Decimal)
                    return Convert.ToDecimal(x, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(y, CultureInfo.InvariantCulture));
                if (x is DateTime dx && y is DateTime dy)
                    return dx.CompareTo(dy);
                return string.CompareOrdinal(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// The statements that write a segment's rows to [Sos].[SegmentRow] (SegmentId, RowData: the
    /// row's cells as JSON). Runs only against SQL Server.
    /// </summary>
    public static class SosSegmentedRepository
    {
        /// <summary>
        /// Appends to <paramref name="sql"/> the INSERT of one row of the segment (placeholders:
        /// {0} the segment id, {1} the row) and returns it; without a segment (id 0) nothing is
        /// appended.
        /// </summary>
        public static string AddRowToDataSet(long segmentId, string sql, out string sqlOut)
        {
            sqlOut = sql ?? "";
            if (segmentId > 0)
                sqlOut += "INSERT INTO [Sos].[SegmentRow] ([SegmentId], [RowData]) VALUES ({0}, {1});";
            return sqlOut;
        }

        /// <summary>
        /// The parameter values of AddRowToDataSet's INSERT: the segment id and the row as JSON.
        /// </summary>
        public static List<object> RowParameters(long segmentId, IDictionary<string, object> row)
        {
            return new List<object>
            {
                segmentId,
                JsonSerializer.Serialize(row.ToDictionary(c => c.Key, c => c.Value is DBNull ? null : c.Value))
            };
        }
    }

    /// <summary>
    /// Reads a segment's rows ([Sos].[SegmentRow], runs only against SQL Server) on a context of
    /// its own, disposed with it.
    /// </summary>
    public sealed class SegmentCommandRepository : IDisposable
    {
        private readonly DbContext _context;

        public SegmentCommandRepository(DbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The segment's rows in the order they were written, of the tenant and the person (rows
        /// holding a TenantId or PersonId cell must hold these), as a closed segment.
        /// </summary>
        public async Task<Segment> GetMyOrderBySegmentID(int? tenantId, long segmentId, long personId)
        {
            var segment = new Segment(null, null);
            await SegmentDbContextExtensions.ReadAsync(_context,
                "SELECT [RowData] FROM [Sos].[SegmentRow] WHERE [SegmentId] = @segmentId ORDER BY [Id]",
                command => SegmentDbContextExtensions.AddParameter(command, "@segmentId", segmentId, DbType.Int64),
                reader =>
                {
                    var cells = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(reader.GetString(0));
                    var row = new DataSetRow(null);
                    foreach (var cell in cells)
                        row.SetCellValue(cell.Key, ValueType.String, cell.Value.ValueKind == JsonValueKind.Null ? null : cell.Value.ToString());

                    if (Holds(row, "TenantId", tenantId?.ToString(CultureInfo.InvariantCulture))
                        && Holds(row, "PersonId", personId.ToString(CultureInfo.InvariantCulture)))
                        segment.AppendRow(row);
                });
            segment.CloseSegment();
            return segment;
        }

        private static bool Holds(DataSetRow row, string name, string value)
        {
            return !row.Value.TryGetValue(name, out var cell) || cell == null || cell.ToString() == value;
        }

        public void Dispose()
        {
            _context.Dispose();
        }
    }

    /// <summary>
    /// Makes values ready to stand in SQL text.
    /// </summary>
    public static class SearchQueryCompileUtility
    {
        /// <summary>
        /// The value as an SQL string literal: in single quotes, its quotes doubled (NULL for none).
        /// </summary>
        public static string AddQuestionMarksForSQLReadyStringValue(object value)
        {
            if (value == null || value is DBNull)
                return "NULL";
            return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }
    }

    /// <summary>
    /// Creates contexts of their own with the options of a given context (same provider and
    /// connection string).
    /// </summary>
    public class SegmentContextFactory : IDbContextFactory<Peltafen.Compliance.EntityFrameworkCore.ComplianceDbContext>
    {
        private readonly DbContextOptions<Peltafen.Compliance.EntityFrameworkCore.ComplianceDbContext> _options;

        public SegmentContextFactory(Peltafen.Compliance.EntityFrameworkCore.ComplianceDbContext context)
        {
            _options = (DbContextOptions<Peltafen.Compliance.EntityFrameworkCore.ComplianceDbContext>)context.GetService<IDbContextOptions>();
        }

        public Peltafen.Compliance.EntityFrameworkCore.ComplianceDbContext CreateDbContext() => new Peltafen.Compliance.EntityFrameworkCore.ComplianceDbContext(_options);
    }
}
