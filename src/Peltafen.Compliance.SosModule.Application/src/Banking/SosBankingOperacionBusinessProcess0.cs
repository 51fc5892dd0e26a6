/*
 * Runs the first business-rule pass over one newly captured banking operation stored in
 * Sos.BankingOperacion. ExecuteBusinessRulesForNewOperation loads the operation by id, rejects
 * missing or expanded rows, and returns early for rows already processed or marked to skip.
 * Otherwise it feeds the row to ProcessAcumulators and then flags both the operation row and its
 * process-control row as done. When the operation has an account, ProcessAperturation inserts one
 * expanded copy per qualifying account holder, optionally with its own process-control row, and
 * each copy then gets the same accumulator and flag treatment. Two cache loads run at the start of
 * every call, before any per-operation work.
 */
using Abp.Dependency;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule.Banking
{
    /// <summary>
    /// Tenant-side implementation for the banking business. All database work goes through the
    /// SqlServerApi passed in. TenantId is read with .Value, so a null tenant id throws once an
    /// accumulator is updated or account holders are looked up.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosBankingOperacionBusinessProcess0 : SosOperacionBusinessProcess0, ITransientDependency
    {
        /// <summary>
        /// Passes every value to the base class unchanged; nothing is stored here.
        /// </summary>
        public SosBankingOperacionBusinessProcess0(
            int? tenantId
          , long? userId
          , string executionId
          , SosBusinesses business)
          : base(tenantId, userId, executionId, business) { }

        /// <summary>
        /// Requires a non-null brpc and a row for brpc.OperationId. alertConfigurations and
        /// brpc.BusinessRulesIdentifier are written onto the operation and onto every expansion.
        /// businessRules1 decides the value written to the BusinessRules1 columns and whether
        /// ProcessAperturation adds process-control rows for expansions. Exceptions from any step
        /// propagate, and this method has no rollback of its own for UPDATEs already executed.
        /// </summary>
        public override void ExecuteBusinessRulesForNewOperation(SqlServerApi dbapi, SosCaptureBusinessRulesProcessControl brpc, string alertConfigurations, bool businessRules1)
        {
            if (brpc == null)
                throw new ArgumentNullException(nameof(brpc));

            LogInfo($"ExecuteBusinessRulesForNewOperation - START");

            LogInfo($"ExecuteBusinessRulesForNewOperation - Processing operation: {brpc.OperationId}");
            try
            {
                // Both cache loads run on every call, ahead of the early returns below, so they
                // happen even when the operation is then skipped.
                LoadAcumulatorConfigCache(dbapi);
                LoadAperturacionCuentaPersonCache(dbapi);

                // LoadOperacion returns null when no row has that id, which becomes a
                // ValidationException here.
                var op = LoadOperacion(dbapi, brpc.OperationId);
                if (op == null)
                    throw new ValidationException($"Operation with id: {brpc.OperationId} not found!");

                // Only original captures are processed here. Originals carry Expansion 0, while
                // rows created by ProcessAperturation carry 1, 2, and so on.
                if (op.Expansion != 0)
                    throw new ValidationException($"Operation with id: {brpc.OperationId} invalid! (Expansion != 0)");

                // A second call for an operation already flagged returns here without touching
                // accumulators, so its amount is not accumulated twice.
                if (op.BusinessRules0)
                {
                    LogWarn($"ExecuteBusinessRulesForNewOperation - Operación {brpc.OperationId} omitida, ya fue procesada.");
                    return;
                }

                if (op.SkipBusinessRules0)
                {
                    LogInfo($"ExecuteBusinessRulesForNewOperation - Operación {brpc.OperationId} omitida, marcada para omisión (SkipBusinessRules0 == true).");
                    return;
                }

                // Accumulators are updated before any flag is written. If this step throws,
                // BusinessRules0 stays false and a later call processes the operation again.
                ProcessAcumulators(dbapi, op);

                UpdateStatement statement;

                // Marks the operation as done and records which alert configurations and rules
                // identifier processed it. The BusinessRules1 column gets the inverse of the
                // argument: businessRules1 true writes 0, and false writes 1.
                statement = new UpdateStatement(new DatabaseObject("Sos", "BankingOperacion"));
                statement.Columns.Add(new SetColumn("AlertConfigurations", DataType.Text, alertConfigurations));
                statement.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.VarChar, brpc.BusinessRulesIdentifier));
                statement.Columns.Add(new SetColumn("BusinessRules0", DataType.Bool, 1));
                statement.Columns.Add(new SetColumn("BusinessRules1", DataType.Bool, (businessRules1) ? 0 : 1));
                statement.WhereConditions.Add(
                    new SearchCondition(
                        new ValuePredicate(new PredicateColumn("Id", DataType.VarChar), ComparisonOperator.Equal, op.Id)));
                ExecuteStatement(dbapi, statement, $"Set Op: {op.Id} BusinessRules0 flag");

                // The control row always gets BusinessRules0 = 1. It gets BusinessRules1 = 1 only
                // when businessRules1 is false; when it is true, that column is left as it was.
                statement = new UpdateStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                statement.Columns.Add(new SetColumn("BusinessRules0", DataType.Bool, 1));
                if (!businessRules1) statement.Columns.Add(new SetColumn("BusinessRules1", DataType.Bool, 1));
                statement.WhereConditions.Add(
                    new SearchCondition(
                        new ValuePredicate(new PredicateColumn("Id", DataType.VarChar), ComparisonOperator.Equal, brpc.Id)));
                ExecuteStatement(dbapi, statement, $"Set process control flags");

                // A null CuentaId compares false here, as does 0, so operations without an account
                // produce no expansions.
                if (op.CuentaId > 0)
                {
                    // Each expanded copy was inserted with BusinessRules0 = 0. Its accumulators
                    // are processed, and then the same UPDATE used for the original sets its
                    // flags, so expansions end in the same state as their source.
                    foreach (var aop in ProcessAperturation(dbapi, brpc.BusinessRulesIdentifier, businessRules1, op))
                    {
                        ProcessAcumulators(dbapi, aop);

                        statement = new UpdateStatement(new DatabaseObject("Sos", "BankingOperacion"));
                        statement.Columns.Add(new SetColumn("AlertConfigurations", DataType.Text, alertConfigurations));
                        statement.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.VarChar, brpc.BusinessRulesIdentifier));
                        statement.Columns.Add(new SetColumn("BusinessRules0", DataType.Bool, 1));
                        statement.Columns.Add(new SetColumn("BusinessRules1", DataType.Bool, (businessRules1) ? 0 : 1));
                        statement.WhereConditions.Add(
                            new SearchCondition(
                                new ValuePredicate(new PredicateColumn("Id", DataType.VarChar), ComparisonOperator.Equal, aop.Id)));
                        ExecuteStatement(dbapi, statement, $"Set Op: {aop.Id} BusinessRules0 flag");
                    }
                }

            }
            finally
            {
                // Runs on both success and exception, so every START has a matching END in the
                // log; this one is written at debug level while START is at info.
                LogDebug($"ExecuteBusinessRulesForNewOperation - END");
            }
        }

        /// <summary>
        /// Reads one row of Sos.BankingOperacion by Id and maps it to SosBankingOperacion,
        /// returning null when no row matches. The read is timed, and a duration of 10 ms or more
        /// logs a performance warning.
        /// </summary>
        private SosBankingOperacion LoadOperacion(SqlServerApi dbapi, string id)
        {
            LogInfo($"LoadOperacion - START");

            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                using (var cmd = dbapi.CreateCommand(System.Data.CommandType.Text))
                {
                    // The NOLOCK hint reads without shared locks, so a row being written by
                    // another transaction can be seen in its uncommitted state.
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
                                                , [OficialCuentaUserId]
                                                , [MonedaOperacionId]
                                                , [MontoMonedaOperacion]
                                                , [MontoMonedaLocal]
                                                , [Coeficiente]
                                                , [EmpresaTransaccionId]
                                                , [SucursalTransaccionId]
                                                , [CodigoSwift]
                                                , [OtroBanco]
                                                , [OtroCuenta]
                                                , [OtroIdPersona]
                                                , [OtroTipoIdPersona]
                                                , [OtroNombrePersona]
                                                , [BusinessRulesIdentfier]
                                                , [SkipBusinessRules0]
                                                , [BusinessRules0]
                                                , [BusinessRules1]
                                                , [CreationTime]
                                                , [CreatorUserId]
                                             FROM [Sos].[BankingOperacion] WITH (NOLOCK) WHERE [Id] = @p_Id";

                    // The parameter length is taken from id, so id must not be null. For example,
                    // an id of 40 characters is sent as an NVarChar parameter of size 40.
                    cmd.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.NVarChar) { Value = id, Size = id.Length });

                    using (var rdr = dbapi.ExecuteReader(cmd))
                    {
                        // Only the first row is read; an id matching no row falls through to the
                        // null return.
                        if (rdr.Read())
                        {
                            // Fields are read by ordinal, so each index must match the column's
                            // position in the SELECT above, and inserting a column there shifts
                            // every later index. Reads without an IsDBNull check, such as
                            // GetInt64(12), throw if the database holds NULL.
                            return new SosBankingOperacion
                            {
                                  Id = rdr.GetString(0)
                                , TenantId = rdr.GetInt32(1)
                                , EsManual = rdr.GetBoolean(2)
                                , Expansion = rdr.GetInt32(3)
                                , ExpansionFromId = !rdr.IsDBNull(4) ? rdr.GetString(4) : null                             // Nullable
                                , ExpansionConfig = !rdr.IsDBNull(5) ? rdr.GetString(5) : null                             // Nullable
                                , AcumulatorInfo = !rdr.IsDBNull(6) ? rdr.GetString(6) : null                             // Nullable
                                , AlertConfigurations = !rdr.IsDBNull(7) ? rdr.GetString(7) : null                             // Nullable
                                , OperacionNro = rdr.GetString(8)
                                , OperacionTipoId = rdr.GetInt64(9)
                                , FechaOperacion = rdr.GetDateTime(10)
                                , FechaInformacion = rdr.GetDateTime(11)
                                , PersonId = rdr.GetInt64(12)
                                , CuentaId = (rdr.IsDBNull(13)) ? (long?)null : rdr.GetInt64(13)
                                , ProductoId = (rdr.IsDBNull(14)) ? (long?)null : rdr.GetInt64(14)
                                , OficialCuentaUserId = (rdr.IsDBNull(15)) ? (long?)null : rdr.GetInt64(15)
                                , MonedaOperacionId = rdr.GetInt64(16)
                                , MontoMonedaOperacion = rdr.GetDecimal(17)
                                , MontoMonedaLocal = rdr.GetDecimal(18)
                                , Coeficiente = rdr.GetDouble(19)
                                , EmpresaTransaccionId = rdr.GetInt32(20)
                                , SucursalTransaccionId = (rdr.IsDBNull(21)) ? (int?)null : rdr.GetInt32(21)
                                , CodigoSwift = !rdr.IsDBNull(22) ? rdr.GetString(22) : null                               // Nullable
                                , OtroBanco = !rdr.IsDBNull(23) ? rdr.GetString(23) : null                               // Nullable
                                , OtroCuenta = !rdr.IsDBNull(24) ? rdr.GetString(24) : null                               // Nullable
                                , OtroIdPersona = !rdr.IsDBNull(25) ? rdr.GetString(25) : null                               // Nullable
                                , OtroTipoIdPersona = !rdr.IsDBNull(26) ? rdr.GetString(26) : null                               // Nullable
                                , OtroNombrePersona = !rdr.IsDBNull(27) ? rdr.GetString(27) : null                               // Nullable
                                , BusinessRulesIdentfier = !rdr.IsDBNull(28) ? rdr.GetString(28) : null                               // Nullable
                                , SkipBusinessRules0 = rdr.GetBoolean(29)
                                , BusinessRules0 = rdr.GetBoolean(30)
                                , BusinessRules1 = rdr.GetBoolean(31)
                                , CreationTime = rdr.GetDateTime(32)
                                , CreatorUserId = (rdr.IsDBNull(33)) ? (long?)null : rdr.GetInt64(33)
                            };
                        }
                    }
                }
                // Reached when Read returned false.
                return null;
            }
            finally
            {
                sw.Stop();
                // The threshold is strict: 9 ms passes silently, while 10 ms logs a warning.
                if (sw.ElapsedMilliseconds > 9)
                    LogWarn($"[PERF] LoadOperacion took: {sw.ElapsedMilliseconds} ms");
                LogInfo($"LoadOperacion - END");
            }
        }

        /// <summary>
        /// For each cached accumulator config that lists the operation's type, computes which
        /// accumulators the operation falls into. Each of those is upserted with the operation's
        /// local-currency amount and the type's Operation, and references to them are recorded on
        /// the operation. Configs without a matching type are skipped entirely.
        /// </summary>
        private void ProcessAcumulators(SqlServerApi dbapi, SosBankingOperacion op)
        {
            LogInfo($"ProcessAcumulators - START");
            LogInfo($"ProcessAcumulators - Procesing operation: {op.Id}.");

            try
            {
                // Existing references are read from the operation first, so the merged collection
                // written back keeps earlier entries.
                var acumulatorRefs = op.AcumulatorInfo.DeserializeFromJson(new SosAcumulatorRefCollection());

                foreach (var accconfigdto in _acumulatorConfigCache)
                {
                    // Only the first OpTypes entry with this type counts, and its Operation is
                    // passed to every upsert for this config.
                    var overOpType = accconfigdto.OpTypes.FirstOrDefault(x => x.OpTypeId == op.OperacionTipoId);
                    if (overOpType != null)
                    {
                        // The operation is wrapped in SosBankingOperacionDataModel and passed,
                        // with its PersonId, to ComputeAcumulatorIds, which returns the
                        // accumulators to touch.
                        var affectedAcumulators = ComputeAcumulatorIds(accconfigdto, op.PersonId, new SosBankingOperacionDataModel(op));
                        foreach (var acc in affectedAcumulators)
                        {
                            // AddIfNotExists keeps a reference from being recorded twice when the
                            // same accumulator and operation come up again.
                            acumulatorRefs.AddIfNotExists(new SosAcumulatorRef(acc.Id, overOpType.Operation));
                            acc.TenantId = this.TenantId.Value;
                            // Total carries this single operation's MontoMonedaLocal into
                            // UpsertAcumulator, with the operation type's Operation value passed
                            // alongside.
                            acc.Total = op.MontoMonedaLocal;
                            UpsertAcumulator(dbapi, acc, overOpType.Operation);
                        }

                        // Both writes run only for configs that touched at least one accumulator.
                        // The config's start date is updated from FechaOperacion, and the
                        // operation's AcumulatorInfo is rewritten with every reference collected
                        // so far. With two matching configs it is written twice, the second time
                        // holding both configs' references.
                        if (affectedAcumulators.Any())
                        {
                            UpdateAcumulatorConfigurationStartDateTime(dbapi, accconfigdto.Id, op.FechaOperacion);
                            UpdateOperationAcumulatorInfo(dbapi, "BankingOperacion", op.Id, acumulatorRefs);
                        }
                    }
                }
            }
            finally
            {
                LogInfo($"ProcessAcumulators - END");
            }
        }

        /// <summary>
        /// Creates one expanded copy of op for each account holder accepted by ShouldAperturate and
        /// inserts it into Sos.BankingOperacion. When businessRules1 is true, it also inserts a
        /// matching process-control row. Returns the in-memory copies in creation order; the list
        /// is empty when no configuration or holder qualifies.
        /// </summary>
        private List<SosBankingOperacion> ProcessAperturation(SqlServerApi dbapi,
                                                                string businessRulesIdentifier,
                                                                bool businessRules1,
                                                                SosBankingOperacion op)
        {
            LogInfo($"ProcessAperturation - START");
            LogInfo($"ProcessAperturation - Procesing operation: {op.Id}.");

            try
            {
                // This is only an initial capacity; the list grows if more holders qualify.
                const int initialCapacuty = 32;
                var result = new List<SosBankingOperacion>(initialCapacuty);

                // A configuration for the operation's company is preferred, and one with a null
                // EmpresaId acts as the fallback. With neither, no expansions are made.
                var accConfigurationInfo = _aperturacionConfigCache.FirstOrDefault(x => x.EmpresaId == op.EmpresaTransaccionId);
                if (accConfigurationInfo == null)
                    accConfigurationInfo = _aperturacionConfigCache.FirstOrDefault(x => x.EmpresaId == null);
                if (accConfigurationInfo != null)
                {

                    // Account holders are looked up by tenant, the operation's person and its
                    // account, and each one is checked against the chosen configuration.
                    foreach (var affectedCuentaPerson in GetSosCuentaPersonList(dbapi, TenantId.Value, op.PersonId, op.CuentaId))
                    {
                        if (!SosOperacionBusinessProcess0.ShouldAperturate(accConfigurationInfo, affectedCuentaPerson))
                            continue;

                        var newOperation = new SosBankingOperacion();
                        // The Id uses the same "guid@tenant" form as the control row below; for
                        // example, tenant 7 gives an id ending in "@7".
                        newOperation.Id = $"{Guid.NewGuid()}@{TenantId}";
                        newOperation.TenantId = TenantId.Value;
                        newOperation.CreationTime = op.CreationTime;
                        newOperation.CreatorUserId = op.CreatorUserId;
                        newOperation.EsManual = false;
                        // Expansion numbers count only accepted holders. If the second and third
                        // of three holders pass, they get Expansion 1 and 2.
                        newOperation.Expansion = (result.Count + 1);
                        newOperation.ExpansionFromId = op.Id;
                        // The whole configuration used is stored as JSON on the copy.
                        newOperation.ExpansionConfig = accConfigurationInfo.SerializeToJson();
                        newOperation.AcumulatorInfo = null;
                        // Only the in-memory copy is marked true. The INSERT below writes
                        // BusinessRules0 = 0, and the caller later sets it to 1.
                        newOperation.BusinessRules0 = true;
                        newOperation.OperacionNro = op.OperacionNro;
                        newOperation.OperacionTipoId = op.OperacionTipoId;
                        newOperation.FechaOperacion = op.FechaOperacion;
                        newOperation.FechaInformacion = op.FechaInformacion;
                        // PersonId is the only business field taken from the account holder.
                        // Amounts, dates, account and counterparty data are copied from op.
                        newOperation.PersonId = affectedCuentaPerson.PersonId;
                        newOperation.CuentaId = op.CuentaId;
                        newOperation.ProductoId = op.ProductoId;
                        newOperation.OficialCuentaUserId = op.OficialCuentaUserId;
                        newOperation.MonedaOperacionId = op.MonedaOperacionId;
                        newOperation.MontoMonedaOperacion = op.MontoMonedaOperacion;
                        newOperation.MontoMonedaLocal = op.MontoMonedaLocal;
                        newOperation.Coeficiente = op.Coeficiente;
                        newOperation.EmpresaTransaccionId = op.EmpresaTransaccionId;
                        newOperation.SucursalTransaccionId = op.SucursalTransaccionId;
                        newOperation.CodigoSwift = op.CodigoSwift;
                        newOperation.OtroBanco = op.OtroBanco;
                        newOperation.OtroCuenta = op.OtroCuenta;
                        newOperation.OtroIdPersona = op.OtroIdPersona;
                        newOperation.OtroTipoIdPersona = op.OtroTipoIdPersona;
                        newOperation.OtroNombrePersona = op.OtroNombrePersona;

                        // The copy is added before its INSERT runs. If the INSERT throws, the
                        // exception leaves this method and the list is not returned.
                        result.Add(newOperation);

                        // Column names come from nameof on the model, so renaming a model property
                        // also renames the database column written.
                        var aStatement = new InsertStatement(new DatabaseObject("Sos", "BankingOperacion"));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.Id), DataType.VarChar, newOperation.Id));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.TenantId), DataType.Int, newOperation.TenantId));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.CreationTime), DataType.DateTime, newOperation.CreationTime));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.CreatorUserId), DataType.BigInt, newOperation.CreatorUserId));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.EsManual), DataType.Bool, 0));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.Expansion), DataType.Int, newOperation.Expansion));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.ExpansionFromId), DataType.VarChar, newOperation.ExpansionFromId));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.ExpansionConfig), DataType.Text, newOperation.ExpansionConfig));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.SkipBusinessRules0), DataType.Bool, 0));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.BusinessRules0), DataType.Bool, 0));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.BusinessRules1), DataType.Bool, 0));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.OperacionNro), DataType.VarChar, newOperation.OperacionNro));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.OperacionTipoId), DataType.BigInt, newOperation.OperacionTipoId));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.FechaOperacion), DataType.DateTime, newOperation.FechaOperacion));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.FechaInformacion), DataType.DateTime, newOperation.FechaInformacion));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.PersonId), DataType.BigInt, newOperation.PersonId));
                        // Nullable columns are added only when they have a value, so the column's
                        // database default or NULL applies otherwise.
                        if (newOperation.CuentaId != null) aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.CuentaId), DataType.BigInt, newOperation.CuentaId));
                        if (newOperation.ProductoId != null) aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.ProductoId), DataType.BigInt, newOperation.ProductoId));
                        if (newOperation.OficialCuentaUserId != null) aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.OficialCuentaUserId), DataType.BigInt, newOperation.OficialCuentaUserId));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.MonedaOperacionId), DataType.BigInt, newOperation.MonedaOperacionId));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.MontoMonedaOperacion), DataType.Decimal, newOperation.MontoMonedaOperacion));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.MontoMonedaLocal), DataType.Decimal, newOperation.MontoMonedaLocal));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.Coeficiente), DataType.Double, newOperation.Coeficiente));
                        aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.EmpresaTransaccionId), DataType.Int, newOperation.EmpresaTransaccionId));
                        if (newOperation.SucursalTransaccionId != null) aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.SucursalTransaccionId), DataType.Int, newOperation.SucursalTransaccionId));
                        // String columns are sent only when IsPresent is true for them; otherwise
                        // the column is left out of the INSERT.
                        if (newOperation.CodigoSwift.IsPresent()) aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.CodigoSwift), DataType.VarChar, newOperation.CodigoSwift));
                        if (newOperation.OtroBanco.IsPresent()) aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.OtroBanco), DataType.VarChar, newOperation.OtroBanco));
                        if (newOperation.OtroCuenta.IsPresent()) aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.OtroCuenta), DataType.VarChar, newOperation.OtroCuenta));
                        if (newOperation.OtroIdPersona.IsPresent()) aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.OtroIdPersona), DataType.VarChar, newOperation.OtroIdPersona));
                        if (newOperation.OtroTipoIdPersona.IsPresent()) aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.OtroTipoIdPersona), DataType.VarChar, newOperation.OtroTipoIdPersona));
                        if (newOperation.OtroNombrePersona.IsPresent()) aStatement.Columns.Add(new SetColumn(nameof(SosBankingOperacion.OtroNombrePersona), DataType.VarChar, newOperation.OtroNombrePersona));
                        ExecuteStatement(dbapi, aStatement, $"ProcessAperturation - Expanding operation: {op.Id} into: {newOperation.Id}, expansion: {newOperation.Expansion}.");

                        // With businessRules1 true, each copy also gets its own control row under
                        // the caller's rules identifier, already flagged BusinessRules0 = 1 and
                        // BusinessRules1 = 0.
                        if (businessRules1)
                        {
                            // The holder's person record supplies the company and branch columns
                            // of the control row.
                            var expandedPerson = dbapi.GetPerson(newOperation.PersonId);
                            aStatement = new InsertStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                            aStatement.Columns.Add(new SetColumn("Id", DataType.VarChar, $"{Guid.NewGuid()}@{TenantId.Value}"));
                            aStatement.Columns.Add(new SetColumn("TenantId", DataType.Int, newOperation.TenantId));
                            aStatement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, newOperation.CreationTime));
                            aStatement.Columns.Add(new SetColumn("OperationId", DataType.VarChar, newOperation.Id));
                            aStatement.Columns.Add(new SetColumn("OperationTableName", DataType.VarChar, "BankingOperacion"));
                            aStatement.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.VarChar, businessRulesIdentifier));
                            aStatement.Columns.Add(new SetColumn("BusinessRules0", DataType.Bool, 1));
                            aStatement.Columns.Add(new SetColumn("BusinessRules1", DataType.Bool, 0));
                            aStatement.Columns.Add(new SetColumn("PersonId", DataType.BigInt, expandedPerson.Id));
                            // These optional ints are written only when positive. A null
                            // SucursalTransaccionId also compares false and is skipped.
                            if (expandedPerson.EmpresaTransId > 0) aStatement.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Int, expandedPerson.EmpresaTransId));
                            if (expandedPerson.SucursalTransId > 0) aStatement.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Int, expandedPerson.SucursalTransId));
                            aStatement.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Int, newOperation.EmpresaTransaccionId));
                            if (newOperation.SucursalTransaccionId > 0) aStatement.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Int, newOperation.SucursalTransaccionId));
                            // ExecutionId comes from the constructor and is written only when
                            // present.
                            if (ExecutionId.IsPresent())
                            {
                                aStatement.Columns.Add(new SetColumn("ExecutionId", DataType.VarChar, ExecutionId));
                            }
                            ExecuteStatement(dbapi, aStatement, $"ProcessAperturation - Inserting business rules process control record for op: {newOperation.Id}.");
                        }
                    }
                }
                return result;
            }
            finally
            {
                LogInfo($"ProcessAperturation - END");
            }
        }
    }
}
