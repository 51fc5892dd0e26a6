/*
 * Runs level-0 business rules for one newly captured SGR operation of the current tenant. It loads
 * the operation by id, rejects or skips it by its flags, applies accumulator updates, then marks
 * both the operation and its process-control row as processed. When the operation has an account,
 * it clones the operation for each qualifying account holder and gives each clone the same
 * accumulator and flag treatment. The entry point drives the private helpers in that order, and
 * both helpers read the config caches that must be loaded first.
 */
using Abp.Dependency;
using Abp.MultiTenancy;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Data;
using System.Collections.Generic;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;
using System;
using System.Linq;
using Peltafen.Compliance.People;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Peltafen.Compliance.SosModule.Sgr
{
    /// <summary>
    /// The ABP attribute limits this process to the tenant side; the code relies on that, because
    /// it dereferences TenantId.Value when it builds rows and ids.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosSgrOperacionBusinessProcess0 : SosOperacionBusinessProcess0, ITransientDependency
    {
        /// <summary>
        /// Passes all context straight to the base process. TenantId, ExecutionId and the logging
        /// and statement helpers used below come from that base.
        /// </summary>
        public SosSgrOperacionBusinessProcess0(int? tenantId, long? userId, string executionId, SosBusinesses business)
            : base(tenantId, userId, executionId, business) { }

        /// <summary>
        /// Entry point for one control record (brpc). businessRules1 decides whether level-1 rules
        /// will follow. When it is true, the operation rows get BusinessRules1 = 0, meaning still
        /// pending. When it is false, they get 1, and no level-1 control rows are created for
        /// clones. alertConfigurations is copied unchanged onto the original and onto every clone.
        /// </summary>
        public override void ExecuteBusinessRulesForNewOperation(SqlServerApi dbapi, SosCaptureBusinessRulesProcessControl brpc, string alertConfigurations, bool businessRules1)
        {
            // Checked before anything is logged or loaded, because brpc.OperationId is needed
            // immediately afterwards.
            if (brpc == null)
            {
                throw new ArgumentNullException(nameof(brpc));
            }

            LogInfo("ExecuteBusinessRulesForNewOperation - START");
            LogInfo($"ExecuteBusinessRulesForNewOperation - Processing operation: {brpc.OperationId}");

            try
            {
                // Both caches are refreshed on every call. ProcessAcumulators iterates
                // _acumulatorConfigCache and ProcessAperturation searches
                // _aperturacionConfigCache, so these loads must come before either helper runs.
                LoadAcumulatorConfigCache(dbapi);
                LoadAperturacionCuentaPersonCache(dbapi);

                UpdateStatement stmt;

                // Load the operation in play
                SosSgrOperacion op = LoadOperacion(dbapi, brpc.OperationId);

                // An id that matches no row yields null from LoadOperacion. That becomes a
                // ValidationException, so nothing is written for a missing operation.
                if (op == null)
                {
                    throw new ValidationException("Operation with id: " + brpc.OperationId + " not found!");
                }

                // Sanity checks
                if (op.Expansion != 0)
                {
                    throw new ValidationException("Operation with id: " + brpc.OperationId + " invalid! (Expansion != 0)");
                }

                // Makes a rerun harmless. An operation whose BusinessRules0 is already set returns
                // before any accumulator is touched, so totals are not added twice.
                if (op.BusinessRules0)
                {
                    LogWarn($"ExecuteBusinessRulesForNewOperation - Operación {brpc.OperationId} omitida, ya fue procesada.");
                    return;
                }

                // Skipped operations return early as well. Neither their BusinessRules0 flag nor
                // the control record is updated here.
                if (op.SkipBusinessRules0)
                {
                    LogInfo($"ExecuteBusinessRulesForNewOperation - Operación {brpc.OperationId} omitida, marcada para omisión (SkipBusinessRules0 == true).");
                    return;
                }

                // Process acumulator updates
                ProcessAcumulators(dbapi, op);

                // Marca como operación procesada para reglas de negocios nivel 0
                stmt = new UpdateStatement(new DatabaseObject("Sos", "SgrOperacion"));
                // These four columns are written to the original's row after its accumulators have
                // been processed. Level 0 is set to 1, and level 1 is set to the inverse of
                // businessRules1. For example, businessRules1 = true writes BusinessRules1 = 0, so
                // level 1 stays open.
                stmt.Columns.Add(new SetColumn("AlertConfigurations", DataType.String, alertConfigurations));
                stmt.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.Identifier, brpc.BusinessRulesIdentifier));
                stmt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 1));
                stmt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, businessRules1 ? 0 : 1));
                stmt.WhereConditions.Add(
                    new SearchCondition(
                        new ValuePredicate(
                            new PredicateColumn(
                                "Id",
                                DataType.Identifier
                            ),
                            ComparisonOperator.Equal,
                            op.Id
                        )
                    )
                );

                ExecuteStatement(dbapi, stmt, "Set Op: " + op.Id + " BusinessRules0 flag");

                // Marca proceso de controle de reglas para operación como procesada esto se hace para que el WorkerWin32 Cleanup pueda eliminar el registro
                stmt = new UpdateStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                // BusinessRules0 on the control row is always set. The where clause targets the
                // control record's own Id (brpc.Id), not the operation id.
                stmt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 1));

                if (!businessRules1)
                {
                    /* 
                     * Todavía no se va procesar el ProcessBusinessRulesLevel1, pero se debe de dejar la bandera para que
                     * el WorkerWins32 Cleanup pueda eliminar el registro.
                     */
                    stmt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, 1));
                }

                stmt.WhereConditions.Add(
                    new SearchCondition(
                        new ValuePredicate(
                            new PredicateColumn(
                                "Id",
                                DataType.Identifier
                            ),
                            ComparisonOperator.Equal,
                            brpc.Id
                        )
                    )
                );

                ExecuteStatement(dbapi, stmt, "Set process control flags");

                // Process X-Business Expansion
                // Las cuentas y los possible datos de la operación (autorizaciones, ...) ya fueron cargadas en el proceso de aperturación
                if (op.CuentaId > 0)
                {
                    // Copies are created after the original's flags are written; the callers run
                    // this method in one transaction and roll it back on failure, so a failure
                    // while expanding also undoes those flags and the operation is retried.
                    var expansionList = ProcessAperturation(dbapi, brpc.BusinessRulesIdentifier, businessRules1, op);

                    // Clones come back with AcumulatorInfo null. Each one runs through its own
                    // accumulator pass under its own PersonId, and is then flagged exactly like
                    // the original, with BusinessRules0 = 1 and BusinessRules1 per businessRules1.
                    foreach (var item in expansionList)
                    {
                        // Process acumulator updates
                        ProcessAcumulators(dbapi, item);

                        // Marca como operación procesada para reglas de negocios nivel 0
                        stmt = new UpdateStatement(new DatabaseObject("Sos", "SgrOperacion"));
                        stmt.Columns.Add(new SetColumn("AlertConfigurations", DataType.String, alertConfigurations));
                        stmt.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.Identifier, brpc.BusinessRulesIdentifier));
                        stmt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 1));
                        stmt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, businessRules1 ? 0 : 1));
                        stmt.WhereConditions.Add(
                            new SearchCondition(
                                new ValuePredicate(
                                    new PredicateColumn(
                                        "Id",
                                        DataType.Identifier
                                    ),
                                    ComparisonOperator.Equal,
                                    item.Id
                                )
                            )
                        );

                        ExecuteStatement(dbapi, stmt, "Set Op: " + item.Id + " BusinessRules0 flag");
                    }
                }
            }
            finally
            {
                // The END log line is written on both success and exception paths. Exceptions
                // still propagate to the caller.
                LogInfo("ExecuteBusinessRulesForNewOperation - END");
            }
        }

        /// <summary>
        /// Reads one SgrOperacion row by its string id, or returns null when no row matches. id
        /// must not be null, because its length sizes the parameter. The read uses NOLOCK, so it
        /// can see uncommitted data written by other transactions.
        /// </summary>
        private SosSgrOperacion LoadOperacion(SqlServerApi dbapi, string id)
        {
            LogInfo("LoadOperacion - START");

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                using (var cmd = dbapi.CreateCommand(CommandType.Text))
                {
                    cmd.CommandText = @"SELECT [Id]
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
                                                , [BusinessRulesIdentfier]
                                                , [SkipBusinessRules0]
                                                , [BusinessRules0]
                                                , [BusinessRules1]
                                                , [CreationTime]
                                                , [CreatorUserId]
                                                , [OficialCuentaUserId]
                                             FROM [Sos].[SgrOperacion] WITH (NOLOCK) WHERE [Id] = @p_Id";

                    // The NVarChar parameter is sized to the exact length of id. For example, a
                    // 40-character id gives Size 40.
                    var id_param = new SqlParameter("@p_Id", SqlDbType.NVarChar) { Value = id };
                    id_param.Size = id.Length;
                    cmd.Parameters.Add(id_param);
                    using (var reader = dbapi.ExecuteReader(cmd))
                    {
                        // Only the first row is read; Id is used as the key. The GetXxx ordinals 0
                        // to 26 follow the column order of the SELECT above, so adding or
                        // reordering columns requires updating both together. Nullable columns are
                        // guarded with IsDBNull; the others throw if the database holds NULL.
                        if (reader.Read())
                        {
                            return new SosSgrOperacion
                            {
                                Id = reader.GetString(0),
                                TenantId = reader.GetInt32(1),
                                EsManual = reader.GetBoolean(2),
                                Expansion = reader.GetInt32(3),
                                ExpansionFromId = reader.IsDBNull(4) ? null : reader.GetString(4),
                                ExpansionConfig = reader.IsDBNull(5) ? null : reader.GetString(5),
                                AcumulatorInfo = reader.IsDBNull(6) ? null : reader.GetString(6),
                                AlertConfigurations = reader.IsDBNull(7) ? null : reader.GetString(7),
                                OperacionNro = reader.GetString(8),
                                OperacionTipoId = reader.GetInt64(9),
                                FechaOperacion = reader.GetDateTime(10),
                                FechaInformacion = reader.GetDateTime(11),
                                PersonId = reader.GetInt64(12),
                                CuentaId = reader.IsDBNull(13) ? null : reader.GetInt64(13),
                                ProductoId = reader.IsDBNull(14) ? null : reader.GetInt64(14),
                                MonedaOperacionId = reader.GetInt64(15),
                                MontoMonedaOperacion = reader.GetDecimal(16),
                                MontoMonedaLocal = reader.GetDecimal(17),
                                Coeficiente = reader.GetDouble(18),
                                EmpresaTransaccionId = reader.GetInt32(19),
                                SucursalTransaccionId = reader.IsDBNull(20) ? null : reader.GetInt32(20),
                                BusinessRulesIdentfier = reader.IsDBNull(21) ? null : reader.GetString(21),
                                SkipBusinessRules0 = reader.GetBoolean(22),
                                BusinessRules0 = reader.GetBoolean(23),
                                BusinessRules1 = reader.GetBoolean(24),
                                CreationTime = reader.GetDateTime(25),
                                CreatorUserId = reader.IsDBNull(26) ? null : reader.GetInt64(26),
                            };
                        }
                    }
                }

                // Reached when the reader has no row. The caller turns this into a "not found"
                // ValidationException.
                return null;
            }
            finally
            {
                stopwatch.Stop();

                // Because ElapsedMilliseconds is a whole number, the warning fires at 10 ms or
                // more. A 9 ms load is logged only at info level.
                if (stopwatch.ElapsedMilliseconds > 9)
                {
                    LogWarn($"[PERF] LoadOperacion took: {stopwatch.ElapsedMilliseconds} ms");
                }

                LogInfo("LoadOperacion - END");
            }
        }

        /// <summary>
        /// Applies the operation's amount to every accumulator produced by the configurations
        /// matching its operation type. It records which accumulators were touched in the
        /// operation's AcumulatorInfo and advances each matching configuration's start time.
        /// </summary>
        private void ProcessAcumulators(SqlServerApi dbapi, SosSgrOperacion op)
        {
            LogInfo("ProcessAcumulators - START");

            LogInfo($"ProcessAcumulators - Procesing operation: {op.Id}.");

            try
            {
                List<SosAcumulator> acumulatorList;

                /* 
                 * AcumulatorInfo es siempre vacía para la operación original 
                 * o para una operación expandida manual (EsManual == true & Expansion > 0)
                 */
                SosAcumulatorRefCollection infoCollection = op.AcumulatorInfo.DeserializeFromJson(new SosAcumulatorRefCollection());

                // Configurations are processed in cache order. A configuration with no OpTypes
                // entry for op.OperacionTipoId is skipped entirely and writes nothing.
                foreach (var item in _acumulatorConfigCache)
                {
                    /* Ordenamiento ya realizado en la consulta en momento
                     en el que fueron cargadas las configuraciones */
                    var opType = item.OpTypes.FirstOrDefault(x => x.OpTypeId == op.OperacionTipoId);

                    if (opType == null)
                    {
                        continue;
                    }

                    // PersonId is passed separately, so a clone computes accumulators for its own
                    // holder, not for the original's person.
                    acumulatorList = ComputeAcumulatorIds(
                        item,
                        op.PersonId,
                        new SosSgrOperacionDataModel(op)
                    );

                    foreach (var acumulator in acumulatorList)
                    {
                        // Use for updating SgrOperacion.AcumulatorInfo
                        infoCollection.AddIfNotExists(new SosAcumulatorRef(acumulator.Id, opType.Operation));

                        // Set required acumulator info
                        acumulator.TenantId = TenantId!.Value;
                        acumulator.Total = op.MontoMonedaLocal;

                        // Update - UpsertAcumulator
                        UpsertAcumulator(dbapi, acumulator, opType.Operation);
                    }

                    // The start time and AcumulatorInfo are written only when this configuration
                    // produced at least one accumulator. An empty result leaves both untouched.
                    if (acumulatorList.Any())
                    {
                        // Update configuration StarDateTime
                        UpdateAcumulatorConfigurationStartDateTime(dbapi, item.Id, op.FechaOperacion);

                        // Update op.AcumulatorInfo
                        UpdateOperationAcumulatorInfo(dbapi, "SgrOperacion", op.Id, infoCollection);
                    }
                }
            }
            finally
            {
                LogInfo("ProcessAcumulators - END");
            }
        }

        /// <summary>
        /// Inserts one copy of op for each account holder that passes ShouldAperturate, and returns
        /// the copies in creation order. If there is no company-specific or default config, or the
        /// config is not a SosAperturacionOperacionCuentaPersonInfo, it returns an empty list and
        /// inserts nothing.
        /// </summary>
        private List<SosSgrOperacion> ProcessAperturation(SqlServerApi dbapi, string businessRulesIdentifier, bool businessRules1, SosSgrOperacion op)
        {
            LogInfo("ProcessAperturation - START");
            LogInfo($"ProcessAperturation - Procesing operation: {op.Id}.");

            try
            {
                // 32 is only an initial capacity. More copies still fit.
                var expansionOpList = new List<SosSgrOperacion>(32);
                // Prefers the config for the operation's own company, and falls back to the one
                // with a null EmpresaId.
                var aperturationCfg = _aperturacionConfigCache.FirstOrDefault(x => x.EmpresaId == op.EmpresaTransaccionId);

                if (aperturationCfg == null)
                {
                    aperturationCfg = _aperturacionConfigCache.FirstOrDefault(x => x.EmpresaId == null);
                }

                if (aperturationCfg is SosAperturacionOperacionCuentaPersonInfo aperturationCfgInfo)
                {
                    // Account holders are looked up by tenant, operation person and account. Each
                    // holder that qualifies becomes one copy.
                    var cuentaPersonList = GetSosCuentaPersonList(dbapi, TenantId.Value, op.PersonId, op.CuentaId);

                    foreach (var cuentaPerson in cuentaPersonList)
                    {
                        if (!ShouldAperturate(aperturationCfgInfo, cuentaPerson))
                        {
                            continue;
                        }

                        // Each copy gets a new Guid@TenantId id and points back via
                        // ExpansionFromId. It keeps the original's amounts, dates and account,
                        // swaps in the holder's PersonId, and stores the chosen config as JSON.
                        var expansionOp = new SosSgrOperacion
                        {
                            Id = $"{Guid.NewGuid()}@{TenantId}",
                            TenantId = TenantId.Value,
                            CreationTime = op.CreationTime,
                            CreatorUserId = op.CreatorUserId,
                            EsManual = false,
                            Expansion = expansionOpList.Count + 1,
                            ExpansionFromId = op.Id,
                            ExpansionConfig = aperturationCfg.SerializeToJson(),
                            AcumulatorInfo = null, // JSON: {"Acumules": []}
                            BusinessRules0 = true,
                            OperacionNro = op.OperacionNro,
                            OperacionTipoId = op.OperacionTipoId,
                            FechaOperacion = op.FechaOperacion,
                            FechaInformacion = op.FechaInformacion,
                            PersonId = cuentaPerson.PersonId,
                            CuentaId = op.CuentaId,
                            ProductoId = op.ProductoId,
                            OficialCuentaUserId = op.OficialCuentaUserId,
                            MonedaOperacionId = op.MonedaOperacionId,
                            MontoMonedaOperacion = op.MontoMonedaOperacion,
                            MontoMonedaLocal = op.MontoMonedaLocal,
                            Coeficiente = op.Coeficiente,
                            EmpresaTransaccionId = op.EmpresaTransaccionId,
                            SucursalTransaccionId = op.SucursalTransaccionId,
                        };

                        // The copy is added to the returned list before its insert runs. The
                        // caller gets back the same objects whose rows were written here.
                        expansionOpList.Add(expansionOp);

                        // expansion operation - insert
                        var stmt = new InsertStatement(new DatabaseObject("Sos", "SgrOperacion"));
                        stmt.Columns.Add(new SetColumn("Id", DataType.Identifier, expansionOp.Id));
                        stmt.Columns.Add(new SetColumn("TenantId", DataType.Int32, expansionOp.TenantId));
                        stmt.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, expansionOp.CreationTime));
                        stmt.Columns.Add(new SetColumn("CreatorUserId", DataType.Long, expansionOp.CreatorUserId));
                        stmt.Columns.Add(new SetColumn("EsManual", DataType.Bit, 0));
                        stmt.Columns.Add(new SetColumn("Expansion", DataType.Int32, expansionOp.Expansion));
                        stmt.Columns.Add(new SetColumn("ExpansionFromId", DataType.Identifier, expansionOp.ExpansionFromId));
                        stmt.Columns.Add(new SetColumn("ExpansionConfig", DataType.String, expansionOp.ExpansionConfig));
                        stmt.Columns.Add(new SetColumn("SkipBusinessRules0", DataType.Bit, 0));
                        // The row is inserted with both level flags at 0. The caller later sets
                        // BusinessRules0 on it after processing its accumulators.
                        stmt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 0));
                        stmt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, 0));
                        stmt.Columns.Add(new SetColumn("OperacionNro", DataType.Identifier, expansionOp.OperacionNro));
                        stmt.Columns.Add(new SetColumn("OperacionTipoId", DataType.Long, expansionOp.OperacionTipoId));
                        stmt.Columns.Add(new SetColumn("FechaOperacion", DataType.DateTime, expansionOp.FechaOperacion));
                        stmt.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTime, expansionOp.FechaInformacion));
                        stmt.Columns.Add(new SetColumn("PersonId", DataType.Long, expansionOp.PersonId));

                        // Nullable columns are added only when they have a value. A null CuentaId,
                        // ProductoId or SucursalTransaccionId leaves that column out of the
                        // INSERT.
                        if (expansionOp.CuentaId.HasValue)
                        {
                            stmt.Columns.Add(new SetColumn("CuentaId", DataType.Long, expansionOp.CuentaId));
                        }

                        if (expansionOp.ProductoId.HasValue)
                        {
                            stmt.Columns.Add(new SetColumn("ProductoId", DataType.Long, expansionOp.ProductoId));
                        }

                        stmt.Columns.Add(new SetColumn("MonedaOperacionId", DataType.Long, expansionOp.MonedaOperacionId));
                        stmt.Columns.Add(new SetColumn("MontoMonedaOperacion", DataType.Decimal, expansionOp.MontoMonedaOperacion));
                        stmt.Columns.Add(new SetColumn("MontoMonedaLocal", DataType.Decimal, expansionOp.MontoMonedaLocal));
                        stmt.Columns.Add(new SetColumn("Coeficiente", DataType.Double, expansionOp.Coeficiente));
                        stmt.Columns.Add(new SetColumn("EmpresaTransaccionId", DataType.Int32, expansionOp.EmpresaTransaccionId));

                        if (expansionOp.SucursalTransaccionId.HasValue)
                        {
                            stmt.Columns.Add(new SetColumn("SucursalTransaccionId", DataType.Int32, expansionOp.SucursalTransaccionId));
                        }

                        ExecuteStatement(dbapi, stmt, $"ProcessAperturation - Expanding operation: {op.Id} into: {expansionOp.Id}, expansion: {expansionOp.Expansion}.");

                        // A level-1 control row is created for each copy only when level-1 rules
                        // will run. Without it, the copy would have no control record telling the
                        // level-1 process to pick it up.
                        if (businessRules1)
                        {
                            var person = dbapi.GetPerson(expansionOp.PersonId);

                            // crear control de procesamiento de reglas de negocios nivel 1 para operaciones creadas automáticamente por el proceso de aperturación
                            var scbrs = new InsertStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                            scbrs.Columns.Add(new SetColumn("Id", DataType.Identifier, $"{Guid.NewGuid()}@{TenantId}"));
                            scbrs.Columns.Add(new SetColumn("TenantId", DataType.Int32, expansionOp.TenantId));
                            scbrs.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, expansionOp.CreationTime));
                            scbrs.Columns.Add(new SetColumn("OperationId", DataType.Identifier, expansionOp.Id));
                            scbrs.Columns.Add(new SetColumn("OperationTableName", DataType.Identifier, "SgrOperacion"));
                            scbrs.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.Identifier, businessRulesIdentifier));
                            scbrs.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 1));
                            scbrs.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, 0));
                            // The person is reloaded for the copy's holder, so the person company
                            // and branch columns describe that holder.
                            scbrs.Columns.Add(new SetColumn("PersonId", DataType.Long, person.Id));

                            // GetValueOrDefault turns null into 0, so a null or non-positive
                            // company or branch id is left out of the row.
                            if (person.EmpresaTransId.GetValueOrDefault() > 0)
                            {
                                scbrs.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Int32, person.EmpresaTransId));
                            }

                            if (person.SucursalTransId.GetValueOrDefault() > 0)
                            {
                                scbrs.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Int32, person.SucursalTransId));
                            }

                            scbrs.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Int32, expansionOp.EmpresaTransaccionId));

                            if (expansionOp.SucursalTransaccionId.GetValueOrDefault() > 0)
                            {
                                scbrs.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Int32, expansionOp.SucursalTransaccionId));
                            }

                            // ExecutionId is stored only when present, which links the control row
                            // to the run that created it.
                            if (ExecutionId.IsPresent())
                            {
                                scbrs.Columns.Add(new SetColumn("ExecutionId", DataType.Identifier, ExecutionId));
                            }

                            ExecuteStatement(dbapi, scbrs, $"ProcessAperturation - Inserting business rules process control record for op: {expansionOp.Id}.");
                        }
                    }
                }

                // The list may be empty. The caller's loop then has nothing more to process.
                return expansionOpList;
            }
            finally
            {
                LogInfo("ProcessAperturation - END");
            }
        }
    }
}
