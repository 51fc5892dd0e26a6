/*
 * Provides what each business's first-stage processor shares: it loads the tenant's accumulator
 * and aperturación configurations into two list fields, turns an operation into period accumulator
 * keys, and writes accumulator totals, configuration start dates and operation accumulator info
 * with parameterized SQL through a SqlServerApi. A subclass implements
 * ExecuteBusinessRulesForNewOperation and calls these helpers. The cache fields are filled only by
 * the two loaders, so a subclass must load them before reading them. Both loaders read
 * TenantId.Value, so they need a tenant. GetSosCuentaPersonList and ShouldAperturate together pick
 * the other account holders an aperturación configuration accepts.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Castle.Core.Logging;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// First stage of the business rules of a captured operation (accumulators and aperturación),
    /// as the capture job runs it for each pending process control record.
    /// </summary>
    public interface ISosOperacionBusinessProcess0
    {
        void ExecuteBusinessRulesForNewOperation(SqlServerApi dbapi, SosCaptureBusinessRulesProcessControl brpc, string alertConfigurations, bool businessRules1);
    }

    /// <summary>
    /// What the processors of every business share: the tenant, user and execution they run for,
    /// the accumulator and aperturación configurations of the tenant (loaded once per operation),
    /// and the writes on the accumulators, the configurations and the operation rows.
    /// </summary>
    public abstract class SosOperacionBusinessProcess0 : ISosOperacionBusinessProcess0
    {
        /// <summary>
        /// Starts empty and is replaced as a whole, never appended to, by
        /// LoadAcumulatorConfigCache.
        /// </summary>
        protected List<SosAcumulatorConfigurationDto> _acumulatorConfigCache = new List<SosAcumulatorConfigurationDto>();
        /// <summary>
        /// Starts empty and is replaced as a whole by LoadAperturacionCuentaPersonCache.
        /// </summary>
        protected List<SosAperturacionOperacionCuentaPersonInfo> _aperturacionConfigCache = new List<SosAperturacionOperacionCuentaPersonInfo>();

        /// <summary>
        /// These values are fixed for the processor's lifetime. TenantId may be null here, but the
        /// loaders read TenantId.Value and throw InvalidOperationException when it has none.
        /// </summary>
        protected SosOperacionBusinessProcess0(int? tenantId, long? userId, string executionId, SosBusinesses business)
        {
            TenantId = tenantId;
            UserId = userId;
            ExecutionId = executionId;
            Business = business;
        }

        /// <summary>
        /// Defaults to the null logger, so the log helpers and WriteCommand calls work even when no
        /// logger is assigned. The setter lets a caller replace it.
        /// </summary>
        public ILogger Logger { get; set; } = NullLogger.Instance;

        protected int? TenantId { get; }

        protected long? UserId { get; }

        protected string ExecutionId { get; }

        protected SosBusinesses Business { get; }

        public abstract void ExecuteBusinessRulesForNewOperation(SqlServerApi dbapi, SosCaptureBusinessRulesProcessControl brpc, string alertConfigurations, bool businessRules1);

        protected void LogDebug(string message)
        {
            // Pads the tenant right-aligned to 5 characters and the execution id left-aligned to
            // 50, so lines from different executions stay in columns.
            Logger.Debug($"[{TenantId,5}][{ExecutionId,-50}] - {message}");
        }

        protected void LogInfo(string message)
        {
            Logger.Info($"[{TenantId,5}][{ExecutionId,-50}] - {message}");
        }

        protected void LogWarn(string message)
        {
            Logger.Warn($"[{TenantId,5}][{ExecutionId,-50}] - {message}");
        }

        /// <summary>
        /// Builds the command with the api's insert builder, logs it under the message, runs it,
        /// and disposes it even when execution throws.
        /// </summary>
        protected void ExecuteStatement(SqlServerApi dbapi, InsertStatement statement, string message)
        {
            using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(statement))
            {
                Logger.WriteCommand(cmd, message);
                dbapi.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Does the same as the insert overload, but uses the update builder.
        /// </summary>
        protected void ExecuteStatement(SqlServerApi dbapi, UpdateStatement statement, string message)
        {
            using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(statement))
            {
                Logger.WriteCommand(cmd, message);
                dbapi.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// The tenant's accumulator configurations of this business.
        /// </summary>
        protected void LoadAcumulatorConfigCache(SqlServerApi dbapi)
        {
            // The list is filled locally and assigned only at the end, so a failing query leaves
            // the previous cache in place.
            var list = new List<SosAcumulatorConfigurationDto>();

            using (var cmd = dbapi.CreateCommand(CommandType.Text))
            {
                // The ordinals read below follow this select list, so the columns must keep this
                // order.
                cmd.CommandText = @"select [Id], [Name], [Diario], [Mensual], [Bimestral], [Trimestral], [Cuatrimestral], [Semestral], [Anual]
                                         , [RiskLevel], [SkipPersonId], [SerializedOpTypes], [SerializedColumns], [StartedOnUtc]
                                      from [Sos].[AcumulatorConfiguration]
                                     where [TenantId] = @p_TenantId and [Business] = @p_Business and [IsDeleted] = 0";
                cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = TenantId.Value });
                // The business is matched by its enum name, not its number.
                cmd.Parameters.Add(new SqlParameter("@p_Business", SqlDbType.NVarChar, 32) { Value = Business.ToString() });

                using (var dr = dbapi.ExecuteReader(cmd))
                {
                    while (dr.Read())
                    {
                        // Only columns 11 to 13 are checked for DBNull. The other columns are read
                        // directly, so they must be non-null in the table.
                        var dto = new SosAcumulatorConfigurationDto
                        {
                            Id = dr.GetInt64(0),
                            Name = dr.GetString(1),
                            Business = Business,
                            Diario = dr.GetBoolean(2),
                            Mensual = dr.GetBoolean(3),
                            Bimestral = dr.GetBoolean(4),
                            Trimestral = dr.GetBoolean(5),
                            Cuatrimestral = dr.GetBoolean(6),
                            Semestral = dr.GetBoolean(7),
                            Anual = dr.GetBoolean(8),
                            RiskLevel = dr.GetInt32(9),
                            SkipPersonId = dr.GetBoolean(10),
                            SerializedOpTypes = dr.IsDBNull(11) ? null : dr.GetString(11),
                            SerializedColumns = dr.IsDBNull(12) ? null : dr.GetString(12),
                            StartedOnUtc = dr.IsDBNull(13) ? null : dr.GetDateTime(13)
                        };
                        // Each JSON column is deserialized with an empty array passed as the
                        // fallback argument.
                        dto.OpTypes = dto.SerializedOpTypes.DeserializeFromJson(Array.Empty<SosAcumulatorConfigurationOpType>());
                        dto.Columns = dto.SerializedColumns.DeserializeFromJson(Array.Empty<SosAcumulatorColumn>());
                        list.Add(dto);
                    }
                }
            }

            _acumulatorConfigCache = list;
        }

        /// <summary>
        /// The tenant's aperturación configurations, the relation and signer filters unpacked.
        /// </summary>
        protected void LoadAperturacionCuentaPersonCache(SqlServerApi dbapi)
        {
            var list = new List<SosAperturacionOperacionCuentaPersonInfo>();

            using (var cmd = dbapi.CreateCommand(CommandType.Text))
            {
                // Unlike the accumulator query, this one has no business filter, so every
                // configuration of the tenant is loaded.
                cmd.CommandText = @"select [Id], [Name], [EmpresaId], [SerializedTipoRelacionFilter], [SerializedTipoFirmanteFilter]
                                      from [Sos].[AperturacionOperacionCuentaPersonConfig]
                                     where [TenantId] = @p_TenantId and [IsDeleted] = 0";
                cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = TenantId.Value });

                using (var dr = dbapi.ExecuteReader(cmd))
                {
                    while (dr.Read())
                    {
                        // EmpresaId stays null when the column is NULL. Both filters are JSON
                        // arrays of ids, each deserialized with an empty array as the fallback.
                        list.Add(new SosAperturacionOperacionCuentaPersonInfo
                        {
                            Id = dr.GetInt64(0),
                            Name = dr.GetString(1),
                            EmpresaId = dr.IsDBNull(2) ? null : dr.GetInt32(2),
                            TipoRelacionFilter = (dr.IsDBNull(3) ? null : dr.GetString(3)).DeserializeFromJson(Array.Empty<long>()),
                            TipoFirmanteFilter = (dr.IsDBNull(4) ? null : dr.GetString(4)).DeserializeFromJson(Array.Empty<long>())
                        });
                    }
                }
            }

            _aperturacionConfigCache = list;
        }

        /// <summary>
        /// One accumulator per period the configuration keeps (day, month, ... year), for the
        /// period the operation's date falls in. The Id is the configured column values of the
        /// operation, the person id (unless the configuration skips it), the period and
        /// "configId@tenantId", joined by ':' (the form the alert rules query).
        /// </summary>
        protected List<SosAcumulator> ComputeAcumulatorIds(SosAcumulatorConfigurationDto config, long? personId, IDataModel operation)
        {
            // The extra slot is for the person part, which is appended after the columns.
            var parts = new List<string>(config.Columns.Length + 1);
            foreach (SosAcumulatorColumn column in config.Columns)
            {
                // A missing column and a null value both give "?". Values are formatted in
                // invariant culture, and ':' becomes '-' because ':' separates the parts of the
                // Id. For example, values "A:1" and 5 with person 42 give "A-1:5:42".
                object value = operation.HasColumn(column.ColumnName) ? operation[column.ColumnName] : null;
                parts.Add(value == null ? "?" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Replace(":", "-"));
            }

            if (!config.SkipPersonId)
                parts.Add(personId.HasValue ? personId.Value.ToString() : "?");

            // Without columns and without the person the accumulator would sum the whole tenant.
            if (parts.Count == 0)
                throw new InvalidOperationException($"La configuración del acumulador {config.Name} es inválida. Está configurado para omitir a la persona pero no tiene columnas opcionales seleccionadas.");

            // FechaOperacion must be present and convertible, or this throws before any
            // accumulator is built.
            DateTime date = Convert.ToDateTime(operation["FechaOperacion"]);
            string prefix = string.Join(":", parts);
            // The capacity is seven, one per period flag.
            var result = new List<SosAcumulator>(7);

            // Every accumulator shares the same prefix and suffix and differs only in its period
            // label. For example, prefix "5:42", label "M08:2024", config 3 and tenant 1 give
            // "5:42:M08:2024:3@1". PersonId is null when the configuration skips the person.
            void Add(string kind, string period, DateTime start, DateTime end)
            {
                result.Add(new SosAcumulator
                {
                    Id = $"{prefix}:{period}:{config.Id}@{TenantId}",
                    TenantId = TenantId ?? 0,
                    AcumulatorId = config.Id,
                    PersonId = config.SkipPersonId ? null : personId,
                    PeriodKind = kind,
                    StartOfPeriod = start,
                    EndOfPeriod = end
                });
            }

            // The time of day is dropped, so a daily period runs from midnight to 23:59:59 of the
            // same day.
            DateTime day = date.Date;
            if (config.Diario)
                Add("D", $"D{day.Day:D2}:M{day.Month:D2}:{day.Year}", day, day.AddDays(1).AddSeconds(-1));
            // The label is the two-digit month: month 8 gives "M08".
            if (config.Mensual)
                AddSpan("M", 1, m => $"M{m:D2}");
            // Month 8 gives (8-1)/2+1 = "B4", and the period covers months 7 to 8.
            if (config.Bimestral)
                AddSpan("B", 2, m => $"B{(m - 1) / 2 + 1}");
            // Month 8 gives (8-1)/3+1 = "T3", and the period covers months 7 to 9.
            if (config.Trimestral)
                AddSpan("T", 3, m => $"T{(m - 1) / 3 + 1}");
            // Month 8 gives (8-1)/4+1 = "C2", and the period covers months 5 to 8.
            if (config.Cuatrimestral)
                AddSpan("C", 4, m => $"C{(m - 1) / 4 + 1}");
            // Month 8 gives "S2", and the period covers months 7 to 12.
            if (config.Semestral)
                AddSpan("S", 6, m => $"S{(m - 1) / 6 + 1}");
            // This label is "A:" plus the year, so its Id has the year right after "A". The other
            // kinds put the year after the label's own part.
            if (config.Anual)
                Add("A", $"A:{day.Year}", new DateTime(day.Year, 1, 1), new DateTime(day.Year, 12, 31, 23, 59, 59));

            // Integer division floors the month to the first month of its block. For months = 3
            // and month 8, (7/3)*3+1 = 7. The end is the start plus the block length, minus one
            // second.
            void AddSpan(string kind, int months, Func<int, string> label)
            {
                int firstMonth = (day.Month - 1) / months * months + 1;
                var start = new DateTime(day.Year, firstMonth, 1);
                Add(kind, $"{label(day.Month)}:{day.Year}", start, start.AddMonths(months).AddSeconds(-1));
            }

            // The list is empty when the configuration sets no period flag.
            return result;
        }

        /// <summary>
        /// Adds the operation (its amount in Total) to the stored accumulator, creating it on the
        /// first operation of its period. Outgoing operations subtract from the total.
        /// </summary>
        protected void UpsertAcumulator(SqlServerApi dbapi, SosAcumulator acumulator, SosAcumuladorOperationType operation)
        {
            // On entry, Total holds this operation's amount, not a running total. Only the total
            // uses the signed value.
            decimal amount = acumulator.Total;
            decimal signed = operation == SosAcumuladorOperationType.Outgoing ? -amount : amount;

            SosAcumulator stored = null;
            using (var cmd = dbapi.CreateCommand(CommandType.Text))
            {
                // Looks up the stored row by the computed Id. When no row is found, stored stays
                // null and an insert follows.
                cmd.CommandText = @"select [Count], [Total], [Maximum], [Minimum] from [Sos].[Acumulator] where [Id] = @p_Id";
                cmd.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.NVarChar, 2048) { Value = acumulator.Id });
                using (var dr = dbapi.ExecuteReader(cmd))
                {
                    if (dr.Read())
                    {
                        stored = new SosAcumulator
                        {
                            Count = dr.GetInt64(0),
                            Total = dr.GetDecimal(1),
                            Maximum = dr.GetDecimal(2),
                            Minimum = dr.GetDecimal(3)
                        };
                    }
                }
            }

            // The count grows for incoming and outgoing operations alike. Maximum and minimum use
            // the unsigned amount. For example, stored count 2 and total 300 with an outgoing 50
            // give count 3, total 250 and average about 83.33.
            long count = (stored?.Count ?? 0) + 1;
            decimal total = (stored?.Total ?? 0) + signed;
            decimal maximum = stored == null ? amount : Math.Max(stored.Maximum, amount);
            decimal minimum = stored == null ? amount : Math.Min(stored.Minimum, amount);

            using (var cmd = dbapi.CreateCommand(CommandType.Text))
            {
                // The insert writes every column. The update rewrites only the figures, so the
                // identity and period columns keep their first values even though their parameters
                // are also added.
                cmd.CommandText = stored == null
                    ? @"insert into [Sos].[Acumulator] ([Id], [TenantId], [AcumulatorId], [PersonId], [PeriodKind], [StartOfPeriod], [EndOfPeriod], [Count], [Total], [Average], [AnualAverage], [Maximum], [Minimum])
                        values (@p_Id, @p_TenantId, @p_AcumulatorId, @p_PersonId, @p_PeriodKind, @p_StartOfPeriod, @p_EndOfPeriod, @p_Count, @p_Total, @p_Average, @p_AnualAverage, @p_Maximum, @p_Minimum)"
                    : @"update [Sos].[Acumulator]
                           set [Count] = @p_Count, [Total] = @p_Total, [Average] = @p_Average, [AnualAverage] = @p_AnualAverage, [Maximum] = @p_Maximum, [Minimum] = @p_Minimum
                         where [Id] = @p_Id";
                cmd.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.NVarChar, 2048) { Value = acumulator.Id });
                cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = acumulator.TenantId });
                cmd.Parameters.Add(new SqlParameter("@p_AcumulatorId", SqlDbType.BigInt) { Value = acumulator.AcumulatorId });
                cmd.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = (object)acumulator.PersonId ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@p_PeriodKind", SqlDbType.NVarChar, 1) { Value = acumulator.PeriodKind });
                cmd.Parameters.Add(new SqlParameter("@p_StartOfPeriod", SqlDbType.DateTime2) { Value = acumulator.StartOfPeriod });
                cmd.Parameters.Add(new SqlParameter("@p_EndOfPeriod", SqlDbType.DateTime2) { Value = acumulator.EndOfPeriod });
                cmd.Parameters.Add(new SqlParameter("@p_Count", SqlDbType.BigInt) { Value = count });
                cmd.Parameters.Add(new SqlParameter("@p_Total", SqlDbType.Decimal) { Value = total });
                // The count is at least 1, so the average never divides by zero. AnualAverage is
                // always the total divided by 12, whatever the period kind.
                cmd.Parameters.Add(new SqlParameter("@p_Average", SqlDbType.Decimal) { Value = total / count });
                cmd.Parameters.Add(new SqlParameter("@p_AnualAverage", SqlDbType.Decimal) { Value = total / 12 });
                cmd.Parameters.Add(new SqlParameter("@p_Maximum", SqlDbType.Decimal) { Value = maximum });
                cmd.Parameters.Add(new SqlParameter("@p_Minimum", SqlDbType.Decimal) { Value = minimum });

                Logger.WriteCommand(cmd, $"Upsert acumulator: {acumulator.Id}");
                dbapi.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// The configuration's start is the date of the oldest operation it has accumulated.
        /// </summary>
        protected void UpdateAcumulatorConfigurationStartDateTime(SqlServerApi dbapi, long acumulatorConfigurationId, DateTime fechaOperacion)
        {
            using (var cmd = dbapi.CreateCommand(CommandType.Text))
            {
                // The condition only moves the start earlier. An operation dated after the stored
                // start leaves the row unchanged.
                cmd.CommandText = @"update [Sos].[AcumulatorConfiguration] set [StartedOnUtc] = @p_Date
                                     where [Id] = @p_Id and ([StartedOnUtc] is null or [StartedOnUtc] > @p_Date)";
                cmd.Parameters.Add(new SqlParameter("@p_Date", SqlDbType.DateTime2) { Value = fechaOperacion });
                cmd.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.BigInt) { Value = acumulatorConfigurationId });
                Logger.WriteCommand(cmd, $"Update acumulator configuration start: {acumulatorConfigurationId}");
                dbapi.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Stores on the operation row the accumulators it has been added to, so a resumed run
        /// does not add it twice.
        /// </summary>
        protected void UpdateOperationAcumulatorInfo(SqlServerApi dbapi, string tableName, string operationId, SosAcumulatorRefCollection acumulatorInfo)
        {
            using (var cmd = dbapi.CreateCommand(CommandType.Text))
            {
                // The table name is written into the SQL text rather than passed as a parameter,
                // so ']' is doubled to keep it inside the brackets. The schema is always Sos.
                cmd.CommandText = $"update [Sos].[{tableName.Replace("]", "]]")}] set [AcumulatorInfo] = @p_Info where [Id] = @p_Id";
                // A null serialization is stored as NULL. A size of -1 is nvarchar(max).
                cmd.Parameters.Add(new SqlParameter("@p_Info", SqlDbType.NVarChar, -1) { Value = (object)acumulatorInfo.SerializeToJson() ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.NVarChar, 128) { Value = operationId });
                Logger.WriteCommand(cmd, $"Update acumulator info of operation: {operationId}");
                dbapi.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// The other holders of the operation's account (not the operation's own person).
        /// </summary>
        protected List<SosCuentaPerson> GetSosCuentaPersonList(SqlServerApi dbapi, int tenantId, long? personId, long? cuentaId)
        {
            var list = new List<SosCuentaPerson>();
            // An operation without an account returns an empty list without querying.
            if (!cuentaId.HasValue)
                return list;

            using (var cmd = dbapi.CreateCommand(CommandType.Text))
            {
                cmd.CommandText = @"select [Id], [CuentaId], [PersonId], [TipoRelacionId], [TipoFirmanteId], [FechaAltaRelacion]
                                      from [Sos].[CuentaPerson]
                                     where [TenantId] = @p_TenantId and [CuentaId] = @p_CuentaId and [IsDeleted] = 0
                                       and (@p_PersonId is null or [PersonId] <> @p_PersonId)";
                cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId });
                cmd.Parameters.Add(new SqlParameter("@p_CuentaId", SqlDbType.BigInt) { Value = cuentaId.Value });
                cmd.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = (object)personId ?? DBNull.Value });

                using (var dr = dbapi.ExecuteReader(cmd))
                {
                    while (dr.Read())
                    {
                        // TipoFirmanteId and FechaAltaRelacion may be NULL. The other columns are
                        // read without a check.
                        list.Add(new SosCuentaPerson
                        {
                            Id = dr.GetInt64(0),
                            TenantId = tenantId,
                            CuentaId = dr.GetInt64(1),
                            PersonId = dr.GetInt64(2),
                            TipoRelacionId = dr.GetInt64(3),
                            TipoFirmanteId = dr.IsDBNull(4) ? null : dr.GetInt64(4),
                            FechaAltaRelacion = dr.IsDBNull(5) ? null : dr.GetDateTime(5)
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// A holder gets a copy of the operation when its relation type (and signer type) is among
        /// those the configuration lists; an empty list accepts any.
        /// </summary>
        public static bool ShouldAperturate(SosAperturacionOperacionCuentaPersonInfo config, SosCuentaPerson cuentaPerson)
        {
            // A missing configuration or holder never aperturates.
            if (config == null || cuentaPerson == null)
                return false;

            // The relation filter applies only when it has entries, and the holder's relation type
            // must then be among them.
            if (config.TipoRelacionFilter is { Length: > 0 } && !config.TipoRelacionFilter.Contains(cuentaPerson.TipoRelacionId))
                return false;

            // With a non-empty signer filter, a holder without a signer type is rejected. An empty
            // filter accepts holders with or without one.
            if (config.TipoFirmanteFilter is { Length: > 0 }
                && (!cuentaPerson.TipoFirmanteId.HasValue || !config.TipoFirmanteFilter.Contains(cuentaPerson.TipoFirmanteId.Value)))
                return false;

            // Both filters either are empty or have matched.
            return true;
        }
    }
}
