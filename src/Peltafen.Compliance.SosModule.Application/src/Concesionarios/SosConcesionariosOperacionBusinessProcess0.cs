/*
 * Runs the first business-rule stage for one captured operation row in
 * Sos.ConcesionariosOperacion. It loads the row by id and rejects it when missing or expanded. It
 * returns early when the row is already processed or marked to skip. Otherwise it folds the row's
 * local-currency amount into every matching accumulator, then flags the row and its
 * process-control record as stage-0 done. When the row carries an account, it clones the row once
 * for each account holder the aperturation configuration selects. Each clone is inserted,
 * optionally queued in its own control record, then run through the same accumulators and
 * flagging. Both configuration caches are loaded at the start of each call, before
 * ProcessAcumulators and ProcessAperturation read them.
 */
using Abp.Dependency;
using Abp.MultiTenancy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Peltafen.Compliance;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using System.Data;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    /// <summary>
    /// Business Process 0 => File Validations / User manual operation capture / User XLS operation capture / API operation capture
    /// Note: This business process is executed by SosCaptureBusinessRules1. Do not instantiate and use it manually.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosConcesionariosOperacionBusinessProcess0 : SosOperacionBusinessProcess0 , ITransientDependency
    {
        /// <summary>
        /// Passes all four values to the base class unchanged; this class adds no state of its own,
        /// so tenant, user, execution id and business all come from the base.
        /// </summary>
        public SosConcesionariosOperacionBusinessProcess0(int? tenantId, long? userId, 
                                     string executionId, SosBusinesses business) 
            : base(tenantId, userId, executionId, business )
        {
        }
        #region 1) EXECUTE BUSINESS RULES FOR A NEW OPERATION

        /// <summary>
        /// EXECUTE BUSINESS RULES FOR A NEW OPERATION
        /// </summary>
        /// <param name="dbapi"></param>
        /// <param name="brpc"></param>
        /// <param name="businessRules1"></param>
        /// <param name="alertConfigurations"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public override void ExecuteBusinessRulesForNewOperation(SqlServerApi dbapi, SosCaptureBusinessRulesProcessControl brpc,
                                                        string alertConfigurations, bool businessRules1)
        {
            // Checked before the first log line because the next log message reads
            // brpc.OperationId, which would otherwise throw a NullReferenceException instead of a
            // clear ArgumentNullException.
            if (brpc == null)
            {
                throw new ArgumentNullException(nameof(brpc));
            }
            // Control flow: validate the row, compute accumulators, flag the row, flag the control
            // record, then expand by account. Later steps assume the earlier writes already
            // happened.
            LogInfo("ExecuteBusinessRulesForNewOperation - START");
            LogInfo($"ExecuteBusinessRulesForNewOperation - Processing operation: {brpc.OperationId}");
            // The try/finally guarantees the END log line for every exit: the two early returns, a
            // ValidationException for a bad row, or a database failure in any step.
            try
            {
                // Refresh data structures...
                LoadAcumulatorConfigCache(dbapi);
                // Both caches are loaded before the row is even read, so the accumulator
                // configurations and aperturation configurations used below reflect what the
                // database holds at the start of this call.
                LoadAperturacionCuentaPersonCache(dbapi);

                // validate if there is work to do...
                UpdateStatement sql;
                // LoadOperacion returns null when no row has this id, which turns into the
                // ValidationException below rather than a NullReferenceException further down.
                SosConcesionariosOperacion op = LoadOperacion(dbapi, brpc.OperationId);
                if (op == null)
                {
                    throw new ValidationException($"Operation with id: {brpc.OperationId} not found!");
                }
                // Only original rows, with Expansion 0, may enter this stage. Clones created by
                // ProcessAperturation are numbered 1, 2, 3 and so on, so a control record pointing
                // at a clone with Expansion 2 stops here with a ValidationException.
                if (op.Expansion != 0)
                {
                    throw new ValidationException($"Operation with id: {brpc.OperationId} invalid! (Expansion != 0)");
                }
                // This check makes the stage idempotent. A second call for an already flagged row
                // returns before ProcessAcumulators, so the same amount is not added to the
                // accumulators twice. Nothing is written, and the control record is left as it is.
                if (op.BusinessRules0)
                {
                    LogWarn($"ExecuteBusinessRulesForNewOperation - Operación {brpc.OperationId} omitida, ya fue procesada.");
                    return;
                }
                // A row marked to skip returns without writing anything. Its BusinessRules0 flag
                // stays 0, and the control record's flags are not touched.
                if (op.SkipBusinessRules0)
                {
                    LogInfo($"ExecuteBusinessRulesForNewOperation - Operación {brpc.OperationId} omitida, marcada para omisión (SkipBusinessRules0 == true).");
                    return;
                }

                // 1) Compute and Persist Acumulators...
                ProcessAcumulators(dbapi, op);

                // 2) Update Operation advancing with acumulator info and business rules 0 process state...
                sql = new UpdateStatement(new DatabaseObject("Sos", "ConcesionariosOperacion"));
                // The row is flagged only after ProcessAcumulators has returned. If accumulator
                // processing throws, the row keeps BusinessRules0 = 0 and a later call will
                // attempt it again.
                sql.Columns.Add(new SetColumn("AlertConfigurations", DataType.Text, alertConfigurations));
                // The column name here must match, character for character, the one LoadOperacion
                // selects, because both refer to the same table column.
                sql.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.String, brpc.BusinessRulesIdentifier));
                sql.Columns.Add(new SetColumn("BusinessRules0", DataType.BooleanAsInt, 1));
                // The stored flag is the inverse of the argument. With businessRules1 = true the
                // column gets 0, meaning stage 1 is still pending. With businessRules1 = false it
                // gets 1, so stage 1 is treated as already done and will not run for this row.
                sql.Columns.Add(new SetColumn("BusinessRules1", DataType.BooleanAsInt, (businessRules1 ? 0 : 1)));
                // The row is matched by its string id only; op.Id comes from the row just loaded,
                // so exactly the row validated above is updated.
                sql.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.String), ComparisonOperator.EQ, op.Id, wrapString: true)));
                ExecuteStatement(dbapi, sql, $"Set Op: {op.Id} BusinessRules0 flag");

                // 3) Update  operations control record...
                sql = new UpdateStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                // The control record always gets BusinessRules0 = 1. BusinessRules1 is set to 1
                // only when stage 1 was not requested; otherwise that column keeps whatever value
                // it already had.
                sql.Columns.Add(new SetColumn("BusinessRules0", DataType.BooleanAsInt, 1));
                if (!businessRules1)
                    sql.Columns.Add(new SetColumn("BusinessRules1", DataType.BooleanAsInt, 1));
                // The control record is matched by its own id, brpc.Id, not by the operation id.
                sql.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.String), ComparisonOperator.EQ, brpc.Id, wrapString: true)));
                // Step 4 runs only when CuentaId is set and greater than zero. A null CuentaId
                // becomes 0 through GetValueOrDefault, so rows without an account never expand and
                // the method ends here.
                ExecuteStatement(dbapi, sql, $"Set process control flags");

                // 4) Cuenta is present...
                if (op.CuentaId.GetValueOrDefault() > 0)
                {
                    // 4.1) Check if aperturation is required...
                    List<SosConcesionariosOperacion> aperturedList = ProcessAperturation(dbapi, brpc.BusinessRulesIdentifier, businessRules1, op);
                    //
                    foreach (var nOP in aperturedList)
                    {
                        // 4.1.1) Compute and assign acumulators...
                        ProcessAcumulators(dbapi, nOP);
                        // 4.1.2) Update Operation advancing with acumulator info...
                        // Sql expression...
                        sql = new UpdateStatement(new DatabaseObject("Sos", "ConcesionariosOperacion"));
                        // Each clone was already inserted by ProcessAperturation with
                        // BusinessRules0 = 0. ProcessAcumulators has just run for it using the
                        // clone's own PersonId, so accumulators keyed by person receive the amount
                        // once per selected holder. This update then flags the clone as stage-0
                        // done, with the same alert configurations and identifier as the original.
                        sql.Columns.Add(new SetColumn("AlertConfigurations", DataType.Text, alertConfigurations));
                        sql.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.String, brpc.BusinessRulesIdentifier));
                        sql.Columns.Add(new SetColumn("BusinessRules0", DataType.BooleanAsInt, 1));
                        // Same inversion as for the original row: a requested stage 1 leaves the
                        // clone pending (0), an unrequested one marks it done (1).
                        sql.Columns.Add(new SetColumn("BusinessRules1", DataType.BooleanAsInt, (businessRules1 ? 0 : 1)));
                        sql.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.String), ComparisonOperator.EQ, nOP.Id, wrapString: true)));
                        // One update is issued per clone. A failure partway through leaves earlier
                        // clones flagged and later ones still at BusinessRules0 = 0.
                        ExecuteStatement(dbapi, sql, $"Set Op: {nOP.Id} BusinessRules0 flag");
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including exceptions thrown before any database write.
                LogInfo("ExecuteBusinessRulesForNewOperation - END");
            }
        }

        #endregion
        #region Load Data
        /// <summary>
        /// Load Operation Info...
        /// </summary>
        /// <param name="dbapi"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private SosConcesionariosOperacion LoadOperacion(SqlServerApi dbapi, string id)
        {
            // Reads one row by its string id and returns null when none exists. id must not be
            // null, because its Length sizes the query parameter. The WITH (NOLOCK) hint lets the
            // read see rows not yet committed by other transactions.
            LogInfo("LoadOperacion - START");
            // Timed so slow reads are reported in the finally block, whether the method returns a
            // row, returns null or throws.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // The command and the reader are both disposed by their using blocks before the
                // method returns, including the early return of a loaded row.
                using (var selectCmd = dbapi.CreateCommand(CommandType.Text))
                {
                    //
                    selectCmd.CommandText = @"SELECT [Id]
                                                , [TenantId]
                                                , [EsManual]
                                                , [Expansion]
                                                , [ExpansionFromId]
                                                , [ExpansionConfig]
                                                , [AcumulatorInfo]
                                                , [AlertConfigurations]
                                                , [OperacionNro]
                                                , [OperacionTipoId]
                                                , [FechaOperacion]
                                                , [FechaInformacion]
                                                , [PersonId]
                                                , [CuentaId]
                                                , [ProductoId]
                                                , [MonedaOperacionId]
                                                , [MontoMonedaOperacion]
                                                , [MontoMonedaLocal]
                                                , [Coeficiente]
                                                , [EmpresaTransaccionId]
                                                , [SucursalTransaccionId]
                                                , [PersonIntervinienteId]
                                                , [Dominio]
                                                , [FechaFactura]
                                                , [NumeroFactura]
                                                , [NumeroRecibo]
                                                , [MontoFactura]
                                                , [MontoCheque]
                                                , [MontoDeposito]
                                                , [MontoEfectivo]
                                                , [MontoFinanciado]
                                                , [MontoTomaUsado]
                                                , [MontoTransferencia]
                                                , [Comentarios]
                                                , [BusinessRulesIdentfier]
                                                , [SkipBusinessRules0]
                                                , [BusinessRules0]
                                                , [BusinessRules1]
                                                , [CreationTime]
                                                , [CreatorUserId]
                                             FROM [Sos].[ConcesionariosOperacion] WITH (NOLOCK) WHERE [Id] = @p_Id";
                    //
                    selectCmd.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.NVarChar)
                    {
                        Value = id,
                        Size = id.Length
                    });
                    //
                    using (var dr = dbapi.ExecuteReader(selectCmd))
                    {
                        // Only the first row is read. Any further rows with the same id are
                        // ignored and the reader is closed by its using block.
                        if (dr.Read())
                        {
                            SosConcesionariosOperacion emp = new SosConcesionariosOperacion();
                            // Every Get call uses an ordinal position that must match the column
                            // order of the SELECT above. Inserting a column in the middle of that
                            // list shifts every later index.
                            emp.Id = dr.GetString(0);
                            // Columns read without an IsDBNull guard must never be NULL;
                            // SqlDataReader throws SqlNullValueException for a NULL value in a
                            // typed Get call.
                            emp.TenantId = dr.GetInt32(1);
                            emp.EsManual = dr.GetBoolean(2);
                            emp.Expansion = dr.GetInt32(3);
                            // Nullable columns are guarded with IsDBNull and mapped to null, so a
                            // missing value becomes null on the object rather than an exception.
                            emp.ExpansionFromId = !dr.IsDBNull(4) ? dr.GetString(4) : null;
                            emp.ExpansionConfig = !dr.IsDBNull(5) ? dr.GetString(5) : null;
                            emp.AcumulatorInfo = !dr.IsDBNull(6) ? dr.GetString(6) : null;
                            emp.AlertConfigurations = !dr.IsDBNull(7) ? dr.GetString(7) : null;
                            emp.OperacionNro = dr.GetString(8);
                            emp.OperacionTipoId = dr.GetInt64(9);
                            emp.FechaOperacion = dr.GetDateTime(10);
                            emp.FechaInformacion = dr.GetDateTime(11);
                            emp.PersonId = dr.GetInt64(12);
                            // A NULL CuentaId becomes null here.
                            // ExecuteBusinessRulesForNewOperation then treats it as 0 and skips
                            // expansion.
                            emp.CuentaId = !dr.IsDBNull(13) ? dr.GetInt64(13) : (Int64?)null;
                            emp.ProductoId = !dr.IsDBNull(14) ? dr.GetInt64(14) : (Int64?)null;
                            emp.MonedaOperacionId = dr.GetInt64(15);
                            emp.MontoMonedaOperacion = dr.GetDecimal(16);
                            emp.MontoMonedaLocal = dr.GetDecimal(17);
                            // GetDouble does no conversion, so Coeficiente must be stored with a
                            // type SqlDataReader returns as double.
                            emp.Coeficiente = dr.GetDouble(18);
                            emp.EmpresaTransaccionId = dr.GetInt32(19);
                            emp.SucursalTransaccionId = !dr.IsDBNull(20) ? dr.GetInt32(20) : (int?)null;
                            emp.PersonIntervinienteId = !dr.IsDBNull(21) ? dr.GetInt64(21) : (Int64?)null;
                            // Dominio is read with no NULL guard, unlike the invoice and comment
                            // columns around it.
                            emp.Dominio = dr.GetString(22);
                            emp.FechaFactura = !dr.IsDBNull(23) ? dr.GetDateTime(23) : (DateTime?)null;
                            emp.NumeroFactura = !dr.IsDBNull(24) ? dr.GetString(24) : null;
                            emp.NumeroRecibo = !dr.IsDBNull(25) ? dr.GetString(25) : null;
                            emp.MontoFactura = !dr.IsDBNull(26) ? dr.GetDecimal(26) : (decimal?)null;
                            emp.MontoCheque = !dr.IsDBNull(27) ? dr.GetDecimal(27) : (decimal?)null;
                            emp.MontoDeposito = !dr.IsDBNull(28) ? dr.GetDecimal(28) : (decimal?)null;
                            emp.MontoEfectivo = !dr.IsDBNull(29) ? dr.GetDecimal(29) : (decimal?)null;
                            emp.MontoFinanciado = !dr.IsDBNull(30) ? dr.GetDecimal(30) : (decimal?)null;
                            emp.MontoTomaUsado = !dr.IsDBNull(31) ? dr.GetDecimal(31) : (decimal?)null;
                            emp.MontoTransferencia = !dr.IsDBNull(32) ? dr.GetDecimal(32) : (decimal?)null;
                            emp.Comentarios = !dr.IsDBNull(33) ? dr.GetString(33) : null;
                            emp.BusinessRulesIdentfier = !dr.IsDBNull(34) ? dr.GetString(34) : null;
                            // The three flags read here drive the early returns in
                            // ExecuteBusinessRulesForNewOperation: SkipBusinessRules0 and
                            // BusinessRules0 both end that method without writes.
                            emp.SkipBusinessRules0 = dr.GetBoolean(35);
                            emp.BusinessRules0 = dr.GetBoolean(36);
                            emp.BusinessRules1 = dr.GetBoolean(37);
                            emp.CreationTime = dr.GetDateTime(38);
                            emp.CreatorUserId = !dr.IsDBNull(39) ? dr.GetInt64(39) : (Int64?)null;

                            // Return loaded object...
                            return emp;
                        }
                    }
                }
                //
                return null;
            }
            finally
            {
                sw.Stop();
                // The warning fires only when the read takes more than 9 ms. For example, 9 ms
                // logs nothing and 12 ms logs a PERF warning.
                if (sw.ElapsedMilliseconds > 9)
                    LogWarn($"[PERF] LoadOperacion took: {sw.ElapsedMilliseconds} ms");

                // The END line is logged after the timing check on every exit path.
                LogInfo("LoadOperacion - END");
            }
        }

        #endregion 
        #region Process Acumulators

        /// <summary>
        /// ProcessAcumulators
        /// </summary>
        /// <param name="dbapi"></param>
        /// <param name="op"></param>
        private void ProcessAcumulators(SqlServerApi dbapi, SosConcesionariosOperacion op)
        {
            // For each cached accumulator configuration that lists this row's operation type, adds
            // the row's local-currency amount to every accumulator that configuration yields for
            // the row's person. It also records references to those accumulators on the row.
            LogInfo("ProcessAcumulators - START");
            LogInfo($"ProcessAcumulators - Procesing operation: {op.Id}.");
            try
            {

                // Deserialize current Operation Acumulator Info...
                var opAcumulatorList = op.AcumulatorInfo.DeserializeFromJson(new SosAcumulatorRefCollection());

                // For all configurations, look for a match with current operation type...
                SosAcumulatorConfigurationOpType opTypeConfig;
                // opAcumulatorList lives across all configurations, so references gathered for one
                // configuration are still present when a later configuration writes the list back
                // to the row.
                List<SosAcumulator> acumulatorChecked;
                // Every configuration is visited. Within one configuration only the first OpTypes
                // entry with a matching OpTypeId is used, and configurations with no matching
                // entry add nothing.
                foreach (var acumulatorConfig in _acumulatorConfigCache)
                {
                    // Look for operation type config...
                    opTypeConfig = acumulatorConfig.OpTypes.FirstOrDefault(x => x.OpTypeId == op.OperacionTipoId);
                    // ComputeAcumulatorIds receives the configuration, the row's PersonId and a
                    // data model built from the row, and returns the accumulators the amount must
                    // go into. An empty result writes nothing for this configuration.
                    if (opTypeConfig != null)
                    {
                        // Compute related acumulators for the current operation...
                        acumulatorChecked = ComputeAcumulatorIds(acumulatorConfig, op.PersonId, new SosConcesionariosOperacionDataModel(op));

                        // Persist acumulators...
                        foreach (var ac in acumulatorChecked)
                        {
                            // AddIfNotExists keeps one reference per accumulator and operation
                            // pair, so a reference already on the row is not duplicated.
                            opAcumulatorList.AddIfNotExists(new SosAcumulatorRef(ac.Id, opTypeConfig.Operation));
                            // TenantId.Value throws InvalidOperationException when there is no
                            // tenant, so this method requires a tenant-side execution.
                            ac.TenantId = this.TenantId.Value;
                            // Total is set to the row's local-currency amount. UpsertAcumulator
                            // also receives the Operation taken from the matching type entry.
                            ac.Total = op.MontoMonedaLocal;
                            UpsertAcumulator(dbapi, ac, opTypeConfig.Operation);
                        }

                        // If acumulator ids present, Update Start Datetime of the current process period...
                        if (acumulatorChecked.Any())
                        {
                            // Runs only when this configuration produced at least one accumulator,
                            // passing the row's FechaOperacion. The reference list is then written
                            // back to the row once per matching configuration. For example, with
                            // two matching configurations the list is written twice, and the
                            // second write includes the references from both.
                            UpdateAcumulatorConfigurationStartDateTime(dbapi,
                                                                       acumulatorConfig.Id,
                                                                       op.FechaOperacion);


                            // Update Acumulator Info in operation table...
                            UpdateOperationAcumulatorInfo(dbapi, "ConcesionariosOperacion", op.Id, opAcumulatorList);
                        }
                    }
                }
            }
            finally
            {
                // Logged on every exit path, including a failure inside UpsertAcumulator.
                LogInfo("ProcessAcumulators - END");
            }
        }


        #endregion
        #region Apply Aperturation
        /// <summary>
        /// Check aperturation strategy and persist data as required.
        /// </summary>
        /// <param name="dbapi"></param>
        /// <param name="businessRulesIdentifier"></param>
        /// <param name="businessRules1"></param>
        /// <param name="op"></param>
        private List<SosConcesionariosOperacion> ProcessAperturation(SqlServerApi dbapi, string businessRulesIdentifier, bool businessRules1, SosConcesionariosOperacion op)
        {
            LogInfo("ProcessAperturation - START");
            LogInfo($"ProcessAperturation - Procesing operation: {op.Id}.");
            // Chooses one cached configuration. An entry whose EmpresaId equals the row's
            // EmpresaTransaccionId wins; otherwise the entry with a null EmpresaId is used. For
            // example, with entries for company 7 and for null, a row from company 7 uses the
            // first entry and a row from company 9 uses the null one. With neither, the method
            // returns an empty list and nothing is inserted.
            try
            {
                // Prepare result set...
                var aperturedList = new List<SosConcesionariosOperacion>(32);

                // Find best aperturacion configuration cache object to apply...
                // Try to find a specific match by empresa...
                SosAperturacionOperacionCuentaPersonInfo aperturacionConfig = _aperturacionConfigCache
                                                                            .FirstOrDefault(x => x.EmpresaId == op.EmpresaTransaccionId);
                // If no specific configuration found, use the default configuration...
                if (aperturacionConfig == null)
                {
                    // Find default configuration...
                    aperturacionConfig = _aperturacionConfigCache.FirstOrDefault(x => x.EmpresaId == null);
                }
                // If no configuration found, exit method...
                if (aperturacionConfig != null)
                {
                    // Process aperturation...
                    var sosCuentaPersonList = GetSosCuentaPersonList(dbapi, TenantId.Value, op.PersonId, op.CuentaId);


                    // Iterate...
                    SosConcesionariosOperacion nop;
                    // GetSosCuentaPersonList is called with the tenant, the row's person and its
                    // account. Each holder returned is checked against the chosen configuration,
                    // and only accepted holders get a clone.
                    InsertStatement sql;
                    // Expansion is taken from the number of clones created so far, so rejected
                    // holders leave no gaps. For example, with holders A, B and C where B is
                    // rejected, A's clone gets Expansion 1 and C's clone gets Expansion 2.
                    foreach (var sosCuentaPerson in sosCuentaPersonList)
                    {
                        // Apply process only if cuenta person is of type the requested...
                        if (SosOperacionBusinessProcess0.ShouldAperturate(aperturacionConfig, sosCuentaPerson))
                        {
                            // Prepare expanded opperation...
                            nop = new SosConcesionariosOperacion()
                            {
                                Id = $"{Guid.NewGuid()}@{TenantId}",
                                TenantId = this.TenantId.Value,
                                CreationTime = op.CreationTime,
                                CreatorUserId = op.CreatorUserId,
                                EsManual = false,
                                Expansion = aperturedList.Count + 1,
                                ExpansionFromId = op.Id,
                                ExpansionConfig = aperturacionConfig.SerializeToJson(),
                                AcumulatorInfo = null,
                                BusinessRulesIdentfier = null,
                                SkipBusinessRules0 = false,
                                BusinessRules0 = true,                  // This flags indicates that the operation should not be processed by businessRulesProcessor0...
                                BusinessRules1 = false,
                                OperacionNro = op.OperacionNro,
                                OperacionTipoId = op.OperacionTipoId,
                                FechaOperacion = op.FechaOperacion,
                                FechaInformacion = op.FechaInformacion,
                                PersonId = sosCuentaPerson.PersonId,
                                CuentaId = op.CuentaId,
                                ProductoId = op.ProductoId,
                                MonedaOperacionId = op.MonedaOperacionId,
                                MontoMonedaOperacion = op.MontoMonedaOperacion,
                                MontoMonedaLocal = op.MontoMonedaLocal,
                                Coeficiente = op.Coeficiente,
                                EmpresaTransaccionId = op.EmpresaTransaccionId,
                                SucursalTransaccionId = op.SucursalTransaccionId,
                                PersonIntervinienteId = op.PersonIntervinienteId,
                                Dominio = op.Dominio,
                                FechaFactura = op.FechaFactura,
                                NumeroFactura = op.NumeroFactura,
                                NumeroRecibo = op.NumeroRecibo,
                                MontoFactura = op.MontoFactura,
                                MontoCheque = op.MontoCheque,
                                MontoDeposito = op.MontoDeposito,
                                MontoEfectivo = op.MontoEfectivo,
                                MontoFinanciado = op.MontoFinanciado,
                                MontoTomaUsado = op.MontoTomaUsado,
                                MontoTransferencia = op.MontoTransferencia,
                                Comentarios = op.Comentarios

                            };
                            // Add operation to the result set...
                            aperturedList.Add(nop);

                            // Persist aperturedOp...
                            sql = new InsertStatement(new DatabaseObject("Sos", "ConcesionariosOperacion"));
                            // Each clone gets a new id built from a GUID and the tenant id. It
                            // copies every business field of the original except PersonId, which
                            // comes from the account holder, and it keeps the original's
                            // CreationTime and CreatorUserId.
                            sql.Columns.Add(new SetColumn("Id", DataType.String, nop.Id));
                            sql.Columns.Add(new SetColumn("TenantId", DataType.Integer, nop.TenantId));
                            sql.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, nop.CreationTime));
                            sql.Columns.Add(new SetColumn("CreatorUserId", DataType.Long, nop.CreatorUserId));
                            // Clones are always inserted as non-manual and not marked to skip.
                            // Both stage flags are inserted as 0;
                            // ExecuteBusinessRulesForNewOperation sets BusinessRules0 to 1 after
                            // running accumulators on the returned clones.
                            sql.Columns.Add(new SetColumn("EsManual", DataType.BooleanAsInt, 0));
                            sql.Columns.Add(new SetColumn("Expansion", DataType.Integer, nop.Expansion));
                            // ExpansionFromId links the clone to the original row's id.
                            // ExpansionConfig stores the chosen configuration serialized to JSON,
                            // recording which rule produced the clone.
                            sql.Columns.Add(new SetColumn("ExpansionFromId", DataType.String, nop.ExpansionFromId));
                            sql.Columns.Add(new SetColumn("ExpansionConfig", DataType.Text, nop.ExpansionConfig));
                            sql.Columns.Add(new SetColumn("SkipBusinessRules0", DataType.BooleanAsInt, 0));
                            sql.Columns.Add(new SetColumn("BusinessRules0", DataType.BooleanAsInt, 0));
                            sql.Columns.Add(new SetColumn("BusinessRules1", DataType.BooleanAsInt, 0));
                            sql.Columns.Add(new SetColumn("OperacionNro", DataType.String, nop.OperacionNro));
                            sql.Columns.Add(new SetColumn("OperacionTipoId", DataType.Long, nop.OperacionTipoId));
                            sql.Columns.Add(new SetColumn("FechaOperacion", DataType.DateTime, nop.FechaOperacion));
                            sql.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTime, nop.FechaInformacion));
                            sql.Columns.Add(new SetColumn("PersonId", DataType.Long, nop.PersonId));
                            // Optional columns are added only when they hold a value, so omitted
                            // columns get whatever the table supplies on insert.
                            if (nop.CuentaId.HasValue)
                                sql.Columns.Add(new SetColumn("CuentaId", DataType.Long, nop.CuentaId));
                            if (nop.ProductoId.HasValue)
                                sql.Columns.Add(new SetColumn("ProductoId", DataType.Long, nop.ProductoId));
                            sql.Columns.Add(new SetColumn("MonedaOperacionId", DataType.Long, nop.MonedaOperacionId));
                            sql.Columns.Add(new SetColumn("MontoMonedaOperacion", DataType.Decimal, nop.MontoMonedaOperacion));
                            sql.Columns.Add(new SetColumn("MontoMonedaLocal", DataType.Decimal, nop.MontoMonedaLocal));
                            sql.Columns.Add(new SetColumn("Coeficiente", DataType.Double, nop.Coeficiente));
                            sql.Columns.Add(new SetColumn("EmpresaTransaccionId", DataType.Integer, nop.EmpresaTransaccionId));
                            if (nop.SucursalTransaccionId.HasValue)
                                sql.Columns.Add(new SetColumn("SucursalTransaccionId", DataType.Integer, nop.SucursalTransaccionId));
                            if (nop.PersonIntervinienteId.HasValue)
                                sql.Columns.Add(new SetColumn("PersonIntervinienteId", DataType.Long, nop.PersonIntervinienteId));
                            sql.Columns.Add(new SetColumn("Dominio", DataType.String, nop.Dominio));
                            if (nop.FechaFactura.HasValue)
                                sql.Columns.Add(new SetColumn("FechaFactura", DataType.DateTime, nop.FechaFactura));
                            // String columns are added only when IsPresent returns true for them;
                            // otherwise the column is left out of the insert.
                            if (nop.NumeroFactura.IsPresent())
                                sql.Columns.Add(new SetColumn("NumeroFactura", DataType.String, nop.NumeroFactura));
                            if (nop.NumeroRecibo.IsPresent())
                                sql.Columns.Add(new SetColumn("NumeroRecibo", DataType.String, nop.NumeroRecibo));
                            if (nop.MontoFactura.HasValue)
                                sql.Columns.Add(new SetColumn("MontoFactura", DataType.Decimal, nop.MontoFactura));
                            if (nop.MontoCheque.HasValue)
                                sql.Columns.Add(new SetColumn("MontoCheque", DataType.Decimal, nop.MontoCheque));
                            if (nop.MontoDeposito.HasValue)
                                sql.Columns.Add(new SetColumn("MontoDeposito", DataType.Decimal, nop.MontoDeposito));
                            if (nop.MontoEfectivo.HasValue)
                                sql.Columns.Add(new SetColumn("MontoEfectivo", DataType.Decimal, nop.MontoEfectivo));
                            if (nop.MontoFinanciado.HasValue)
                                sql.Columns.Add(new SetColumn("MontoFinanciado", DataType.Decimal, nop.MontoFinanciado));
                            if (nop.MontoTomaUsado.HasValue)
                                sql.Columns.Add(new SetColumn("MontoTomaUsado", DataType.Decimal, nop.MontoTomaUsado));
                            if (nop.MontoTransferencia.HasValue)
                                sql.Columns.Add(new SetColumn("MontoTransferencia", DataType.Decimal, nop.MontoTransferencia));
                            if (nop.Comentarios.IsPresent())
                                sql.Columns.Add(new SetColumn("Comentarios", DataType.String, nop.Comentarios));
                            // Execute...
                            ExecuteStatement(dbapi, sql, $"ProcessAperturation - Expanding operation: {op.Id} into: {nop.Id}, expansion: {nop.Expansion}.");


                            // Notify business logic rules evaluator to continue the process...
                            if (businessRules1)
                            {
                                // Get Person...
                                Person person = dbapi.GetPerson(nop.PersonId);
                                // Prepare SQL...
                                sql = new InsertStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                                // Runs only when stage 1 was requested. Each clone then gets its
                                // own control record, with BusinessRules0 already 1 and
                                // BusinessRules1 0, carrying the same identifier as the original's
                                // record. The holder's Person is loaded to fill in their company
                                // and branch.
                                sql.Columns.Add(new SetColumn("Id", DataType.String, $"{Guid.NewGuid()}@{TenantId.Value}"));
                                sql.Columns.Add(new SetColumn("TenantId", DataType.Integer, nop.TenantId));
                                sql.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, nop.CreationTime));
                                sql.Columns.Add(new SetColumn("OperationId", DataType.String, nop.Id));
                                sql.Columns.Add(new SetColumn("OperationTableName", DataType.String, "ConcesionariosOperacion"));
                                sql.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.String, businessRulesIdentifier));
                                sql.Columns.Add(new SetColumn("BusinessRules0", DataType.BooleanAsInt, 1));
                                sql.Columns.Add(new SetColumn("BusinessRules1", DataType.BooleanAsInt, 0));
                                sql.Columns.Add(new SetColumn("PersonId", DataType.Long, person.Id));
                                // The person's company and branch columns are added only when
                                // greater than zero, so 0 leaves the column out of the insert.
                                if (person.EmpresaTransId > 0)
                                    sql.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Integer, person.EmpresaTransId));
                                if (person.SucursalTransId > 0)
                                    sql.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Integer, person.SucursalTransId));
                                sql.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Integer, nop.EmpresaTransaccionId));
                                // SucursalTransaccionId is nullable. A null value compares as
                                // false against 0, so a missing branch omits the column just as 0
                                // does.
                                if (nop.SucursalTransaccionId > 0)
                                    sql.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Integer, nop.SucursalTransaccionId));
                                // ExecutionId from the base class is copied only when IsPresent
                                // returns true, tying the new control record to the same execution
                                // as this call.
                                if (ExecutionId.IsPresent())
                                    sql.Columns.Add(new SetColumn("ExecutionId", DataType.String, ExecutionId));
                                // Execute...
                                ExecuteStatement(dbapi, sql, $"ProcessAperturation - Inserting business rules process control record for op: {nop.Id}.");
                            }
                        }
                    }
                }
                //
                return aperturedList;
            }
            finally
            {
                // Logged on every exit path. The list returned above holds the inserted clones in
                // Expansion order, and is empty when no configuration or holder matched.
                LogInfo("ProcessAperturation - END");
            }
        }
        #endregion
    }
}
