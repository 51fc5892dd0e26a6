/*
 * Runs the first business-rules stage for one captured CVA operation and, when the operation has
 * an account, copies it to other persons linked to that account.
 * ExecuteBusinessRulesForNewOperation drives the flow. It loads the inherited accumulator and
 * account-opening caches, reads the operation row through LoadOperacion, passes it to
 * ProcessAcumulators, and then stamps flags on the operation row and on its process-control
 * record. ProcessAperturation then inserts the copies, and the caller runs the accumulator step
 * and the flag update on each copy in turn. The two caches are instance state read by both Process
 * methods, so they have to be loaded before either one runs.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Abp.Dependency;
using Abp.MultiTenancy;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Universal;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using Peltafen.Compliance.SosModule.Parametrization;
using System.Linq;
using Abp.Domain.Entities;
using Peltafen.Compliance.SosModule.Cva;
using Castle.Core.Internal;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule.Cva
{    
    /// <summary>
    /// The ABP attribute marks the class as tenant-side. ITransientDependency has the container
    /// create a new instance on each resolution.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosCvaOperacionBusinessProcess0 : SosOperacionBusinessProcess0, ITransientDependency
    {
        /// <summary>
        /// All four values are passed unchanged to the base constructor.
        /// </summary>
        public SosCvaOperacionBusinessProcess0(
                                    int? tenantId,
                                    long? userId,
                                    string executionId,
                                    SosBusinesses business) : base(tenantId,
                                                                   userId,
                                                                   executionId,
                                                                   business) { }

        /// <summary>
        /// The brpc argument supplies the operation id, the control record id and the
        /// BusinessRulesIdentifier written to every row this method touches. The
        /// alertConfigurations string is stored as given on the operation and on each copy. For
        /// example, with businessRules1 false, the operation's BusinessRules1 becomes 1 and no
        /// control records are created for copies. With businessRules1 true, the operation keeps
        /// BusinessRules1 at 0 and each copy gets its own control record with stage 1 pending.
        /// </summary>
        public override void ExecuteBusinessRulesForNewOperation(SqlServerApi dbapi,
                                                                 SosCaptureBusinessRulesProcessControl brpc,
                                                                 string alertConfigurations,                                                                 
                                                                 bool businessRules1)
        {
            // Only brpc is checked here. dbapi is passed on to the helpers without a null check.
            if (brpc == null)
                throw new ArgumentNullException(nameof(brpc));

            // This entry pairs with the END entry in the finally block, so both appear in the log
            // even when validation or a database step throws.
            LogInfo("ExecuteBusinessRulesForNewOperation - START");
            LogInfo("ExecuteBusinessRulesForNewOperation - Processing operation: " + brpc.OperationId);

            try
            {
                // Both caches must be filled before ProcessAcumulators and ProcessAperturation
                // run, because those methods read _acumulatorConfigCache and
                // _aperturacionConfigCache.
                LoadAcumulatorConfigCache(dbapi);
                // Both loads run on every call before the operation is read, so an id that later
                // fails validation still costs both cache loads.
                LoadAperturacionCuentaPersonCache(dbapi);

                //get operation
                SosCvaOperacion op = this.LoadOperacion(dbapi, brpc.OperationId);
                // A missing row is reported as a validation error rather than returned silently,
                // so the control record's flags are never set for an operation that does not
                // exist.
                if (op == null)
                    throw new ValidationException("Operation with id: " + brpc.OperationId + " not found!");
                // Copies made by ProcessAperturation get Expansion 1, 2, 3 and so on. Only the
                // originally captured operation has Expansion 0, so copies are rejected here and
                // never copy themselves again.
                if (op.Expansion != 0)
                    throw new ValidationException("Operation with id: " + brpc.OperationId + " invalid! (Expansion != 0)");

                // The already-processed check comes before the skip flag, so a processed operation
                // is logged as a warning rather than as a skip. In both cases the method returns
                // before anything is written.
                if (op.BusinessRules0)
                {
                    this.LogWarn("ExecuteBusinessRulesForNewOperation - Operación " + brpc.OperationId + " omitida, ya fue procesada.");
                    return;
                }

                if (op.SkipBusinessRules0)
                {
                    this.LogInfo("ExecuteBusinessRulesForNewOperation - Operación " + brpc.OperationId + " omitida, marcada para omisión (SkipBusinessRules0 == true).");
                    return;
                }

                //acumuladores
                this.ProcessAcumulators(dbapi, op);

                //set operation businessRules flag and alert configurations
                var updSt = new UpdateStatement(new DatabaseObject("Sos", "CvaOperacion"));
                // The operation row gets the caller's alert configuration string, the rules
                // identifier and both stage flags in a single update, matched on the operation Id.
                updSt.Columns.Add(new SetColumn("AlertConfigurations", DataType.NVarChar, alertConfigurations));
                updSt.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.N64CharFixedLength, brpc.BusinessRulesIdentifier));
                updSt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bool, 1));
                // The written value is the inverse of the argument. A true argument writes 0,
                // which leaves the second stage pending. A false argument writes 1, so the row
                // reads as already past stage 1.
                updSt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bool, businessRules1 ? 0 : 1));
                updSt.WhereConditions.Add(new SearchCondition(new[] {
                    new ValuePredicate(new PredicateColumn("Id", DataType.N64CharFixedLength), ComparisonOperator.Equals, op.Id) }));
                // This update runs after ProcessAcumulators, so BusinessRules0 is set only once
                // this operation's accumulators have been upserted. If an accumulator step throws,
                // the update is never reached.
                this.ExecuteStatement(dbapi, updSt, "Set Op: " + op.Id + " BusinessRules0 flag");

                //businessRules and acumulators done, set brpc flags            
                updSt = new UpdateStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                // The control record always gets BusinessRules0 = 1 here, whatever the
                // businessRules1 argument is.
                updSt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bool, 1));
                // This mirrors the operation row. The control record's BusinessRules1 flag is set
                // only when the caller does not request the second stage, so a pending second
                // stage keeps its existing value.
                if (!businessRules1) updSt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bool, 1));
                // The control record is matched on brpc.Id, its own key, and not on the operation
                // id it refers to.
                updSt.WhereConditions.Add(new SearchCondition(new[] {
                    new ValuePredicate(new PredicateColumn("Id", DataType.N64CharFixedLength), ComparisonOperator.Equals, brpc.Id) }));
                // Copying starts only after both flag updates. The operation is therefore already
                // marked as processed when its copies are inserted.
                this.ExecuteStatement(dbapi, updSt, "Set process control flags");

                //aperturation            

                // Verificar la condición de apertura y la existencia de la cuenta
                if (op.CuentaId != null && op.CuentaId > 0L)
                {
                    //procesar apertura:
                    var expandedOps = ProcessAperturation(dbapi, brpc.BusinessRulesIdentifier, businessRules1, op);
                    // The copies come back in creation order with Expansion 1, 2, 3 and so on. An
                    // empty list skips this loop entirely.
                    foreach (SosCvaOperacion expandedOp in expandedOps)
                    {
                        // Each copy is inserted with BusinessRules0 = 0. It is switched to 1 here
                        // only after its accumulators have been updated for the copy's PersonId.
                        this.ProcessAcumulators(dbapi, expandedOp);

                        //set operation businessRules flag
                        updSt = new UpdateStatement(new DatabaseObject("Sos", "CvaOperacion"));
                        // These are the same values the operation received, so each copy ends up
                        // with the same alert configuration, identifier and BusinessRules1 value
                        // as the operation it was copied from.
                        updSt.Columns.Add(new SetColumn("AlertConfigurations", DataType.NVarChar, alertConfigurations));
                        updSt.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.N64CharFixedLength, brpc.BusinessRulesIdentifier));
                        updSt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bool, 1));
                        updSt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bool, businessRules1 ? 0 : 1));
                        // The update is matched on the copy's own Id, which ProcessAperturation
                        // generated and inserted.
                        updSt.WhereConditions.Add(new SearchCondition(new[] {
                    new ValuePredicate(new PredicateColumn("Id", DataType.N64CharFixedLength), ComparisonOperator.Equals, expandedOp.Id) }));
                        // Each copy is flagged right after its own accumulators. All copies were
                        // already inserted by ProcessAperturation, so if one copy throws, the loop
                        // stops and the later copies keep the BusinessRules0 = 0 they were
                        // inserted with.
                        this.ExecuteStatement(dbapi, updSt, "Set Op: " + expandedOp.Id + " BusinessRules0 flag");
                    }
                }
            }
            finally
            {
                // This entry is logged whether the method returns early, completes or throws.
                LogInfo("ExecuteBusinessRulesForNewOperation - END");
            }
        }        

        /// <summary>
        /// Reads one CvaOperacion row by Id with a raw SQL query and maps it column by column into
        /// a SosCvaOperacion. It returns null when no row matches, and the whole lookup is timed
        /// for the performance warning in the finally block.
        /// </summary>
        private SosCvaOperacion LoadOperacion(SqlServerApi dbapi, string id)
        {
            LogInfo("LoadOperacion - START");
            // The stopwatch starts before the command is created, so the measured time includes
            // building the command, running the query and mapping the row.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // The using blocks dispose the command and the reader, including when the query or
                // the mapping throws.
                using (var cmd = dbapi.CreateCommand(CommandType.Text))
                {
                    //select statement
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
                                                , [OrigenFondosId]
                                                , [ModalidadPagoId]
                                                , [CanalOperacionId]
                                                , [MonedaOperacionId]
                                                , [MontoMonedaOperacion]
                                                , [MontoMonedaLocal]
                                                , [Coeficiente]
                                                , [EmpresaTransaccionId]
                                                , [SucursalTransaccionId]
                                                , [IdentificacionConcesionarioId]
                                                , [ProvinciaConcesionarioId]
                                                , [VehiculoTipoId]
                                                , [VehiculoModelo]
                                                , [VehiculoVersion]
                                                , [Comentarios]
                                                , [BusinessRulesIdentfier]
                                                , [SkipBusinessRules0]
                                                , [BusinessRules0]
                                                , [BusinessRules1]
                                                , [CreationTime]
                                                , [CreatorUserId]
                                             FROM [Sos].[CvaOperacion] WITH (NOLOCK) WHERE [Id] = @p_Id";

                    // The parameter size is taken from the id length. A null id therefore fails
                    // here with a NullReferenceException before any query runs.
                    cmd.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.NVarChar) { Value = id, Size = id.Length });

                    // Returning from inside the using blocks still disposes the reader and then
                    // the command before the finally block runs.
                    using (var reader = dbapi.ExecuteReader(cmd))
                    {
                        // Only the first matching row is read. The row is read WITH (NOLOCK), so
                        // it can reflect uncommitted changes made by another transaction.
                        if (reader.Read())
                        {
                            // The ordinals follow the SELECT list exactly, so adding, removing or
                            // moving a column in the query means renumbering the reader calls
                            // below. Columns read without an IsDBNull check, such as OperacionNro,
                            // ModalidadPagoId or Coeficiente, throw if the database holds NULL
                            // there.
                            return new SosCvaOperacion()
                            {
                                Id = reader.GetString(0),
                                TenantId = reader.GetInt32(1),
                                EsManual = reader.GetBoolean(2),
                                Expansion = reader.GetInt32(3),
                                ExpansionFromId = !reader.IsDBNull(4) ? reader.GetString(4) : null,
                                ExpansionConfig = !reader.IsDBNull(5) ? reader.GetString(5) : null,
                                AcumulatorInfo = !reader.IsDBNull(6) ? reader.GetString(6) : null,
                                AlertConfigurations = !reader.IsDBNull(7) ? reader.GetString(7) : null,
                                OperacionNro = reader.GetString(8),
                                OperacionTipoId = reader.GetInt64(9),
                                FechaOperacion = reader.GetDateTime(10),
                                FechaInformacion = reader.GetDateTime(11),
                                PersonId = reader.GetInt64(12),
                                CuentaId = !reader.IsDBNull(13) ? reader.GetInt64(13) : null,
                                ProductoId = !reader.IsDBNull(14) ? reader.GetInt64(14) : null,
                                OrigenFondosId = !reader.IsDBNull(15) ? reader.GetInt64(15) : null,
                                ModalidadPagoId = reader.GetInt64(16),
                                CanalOperacionId = !reader.IsDBNull(17) ? reader.GetInt64(17) : null,
                                MonedaOperacionId = reader.GetInt64(18),
                                MontoMonedaOperacion = reader.GetDecimal(19),
                                MontoMonedaLocal = reader.GetDecimal(20),
                                Coeficiente = reader.GetDouble(21),
                                EmpresaTransaccionId = reader.GetInt32(22),
                                SucursalTransaccionId = !reader.IsDBNull(23) ? reader.GetInt32(23) : null,
                                IdentificacionConcesionarioId = !reader.IsDBNull(24) ? reader.GetInt64(24) : null,
                                ProvinciaConcesionarioId = !reader.IsDBNull(25) ? reader.GetInt64(25) : null,
                                VehiculoTipoId = !reader.IsDBNull(26) ? reader.GetInt64(26) : null,
                                VehiculoModelo = !reader.IsDBNull(27) ? reader.GetString(27) : null,
                                VehiculoVersion = !reader.IsDBNull(28) ? reader.GetString(28) : null,
                                Comentarios = !reader.IsDBNull(29) ? reader.GetString(29) : null,
                                BusinessRulesIdentfier = !reader.IsDBNull(30) ? reader.GetString(30) : null,
                                SkipBusinessRules0 = reader.GetBoolean(31),
                                BusinessRules0 = reader.GetBoolean(32),
                                BusinessRules1 = reader.GetBoolean(33),
                                CreationTime = reader.GetDateTime(34),
                                CreatorUserId = !reader.IsDBNull(35) ? reader.GetInt64(35) : null,
                            };
                        }
                    }
                }
                // Reached only when no row matches. The caller turns this into a
                // ValidationException.
                return null;
            }
            finally
            {
                // The stopwatch is stopped in finally, so the timing check and the END entry also
                // run when the query or the mapping throws.
                stopwatch.Stop();
                // Any lookup that takes longer than 9 ms is logged as a performance warning. For
                // example, 10 ms logs a warning and 9 ms does not.
                if (stopwatch.ElapsedMilliseconds > 9L)
                    this.LogWarn($"[PERF] LoadOperacion took: {stopwatch.ElapsedMilliseconds} ms");

                LogInfo("LoadOperacion - END");
            }
        }

        /// <summary>
        /// Matches the operation's type against the cached accumulator configurations and upserts
        /// each computed accumulator with the operation's local-currency amount. It then writes the
        /// accumulator references back onto the operation row. It is called first for the captured
        /// operation and then for each copy, and each call is keyed on that operation's own
        /// PersonId.
        /// </summary>
        private void ProcessAcumulators(SqlServerApi dbapi, SosCvaOperacion op)
        {
            LogInfo("ProcessAcumulators - START");
            // The operation id is logged at the start, so entries from the original pass and from
            // the copy passes can be told apart.
            LogInfo("ProcessAcumulators - Procesing operation: " + op.Id + ".");

            try
            {
                //load acumulators from op
                var acumList = op.AcumulatorInfo.DeserializeFromJson(new SosAcumulatorRefCollection());

                // Every cached accumulator configuration is checked. A configuration applies only
                // if one of its OpTypes matches the operation's OperacionTipoId, and the first
                // match decides the Operation passed to the upsert.
                foreach (SosAcumulatorConfigurationDto acumDto in _acumulatorConfigCache)
                {
                    var opType = acumDto.OpTypes.FirstOrDefault(x => x.OpTypeId == op.OperacionTipoId);
                    // A configuration with no OpType for this operation type is skipped without
                    // any database write.
                    if (opType != null)
                    {
                        // The accumulators are computed from the configuration, the operation's
                        // PersonId and a data-model wrapper around the operation. For a copy,
                        // PersonId is the linked person taken from the account, not the person on
                        // the captured operation.
                        var acums = ComputeAcumulatorIds(acumDto, op.PersonId, new SosCvaOperacionDataModel(op));
                        foreach (SosAcumulator acum in acums)
                        {
                            // AddIfNotExists keeps the reference list free of duplicates, so
                            // running this again for the same accumulator does not add a second
                            // entry.
                            acumList.AddIfNotExists(new SosAcumulatorRef(acum.Id, opType.Operation));

                            // TenantId must have a value here, because TenantId!.Value throws
                            // InvalidOperationException when it is null.
                            acum.TenantId = TenantId!.Value;
                            // Each accumulator is upserted with the full local-currency amount of
                            // this operation. For a copy, that is the same amount as the original,
                            // credited to the copy's person.
                            acum.Total = op.MontoMonedaLocal;

                            //B U S I N E S S / A C U M U L A T O R S
                            UpsertAcumulator(dbapi, acum, opType.Operation);
                        }

                        // The configuration start time and the operation's AcumulatorInfo are
                        // written only when at least one accumulator was computed. Configurations
                        // that produce none leave the operation unchanged.
                        if (acums.Any())
                        {
                            // The configuration's start time is updated with this operation's
                            // FechaOperacion, once for each configuration that produced at least
                            // one accumulator.
                            UpdateAcumulatorConfigurationStartDateTime(dbapi, acumDto.Id, op.FechaOperacion);

                            //set operation acumulator info
                            UpdateOperationAcumulatorInfo(dbapi, "CvaOperacion", op.Id, acumList);
                        }
                    }
                }
            }
            finally
            {
                LogInfo("ProcessAcumulators - END");
            }
        }

        /// <summary>
        /// Creates copies of the operation for persons linked to its account and inserts each copy.
        /// When the second stage was requested, it also inserts a control record for each copy. It
        /// returns the copies so the caller can run accumulators and set flags on them, and it
        /// inserts nothing when no opening configuration applies.
        /// </summary>
        private List<SosCvaOperacion> ProcessAperturation(SqlServerApi dbapi,
                                                          string businessRulesIdentifier,
                                                          bool businessRules1,
                                                          SosCvaOperacion op)
        {
            LogInfo("ProcessAperturation - START");
            // The operation id is logged at the start so that the insert messages below can be
            // traced back to this call.
            LogInfo("ProcessAperturation - Procesing operation: " + op.Id + ".");

            try
            {
                // The 32 is only the starting capacity, and the list grows if more persons
                // qualify.
                var expandedOps = new List<SosCvaOperacion>(32);

                //get acumofig para aperturar
                SosAperturacionOperacionCuentaPersonInfo aperturacionConfig = _aperturacionConfigCache.FirstOrDefault(x => x.EmpresaId == op.EmpresaTransaccionId);
                // A configuration for the operation's own company takes precedence, and the one
                // with a null EmpresaId serves as the default. For example, with configurations
                // for company 5 and for null, an operation of company 7 uses the null one, while
                // an operation of company 5 uses its own.
                if (aperturacionConfig == null)
                    aperturacionConfig = _aperturacionConfigCache.FirstOrDefault(x => x.EmpresaId == null);

                // With no configuration at all, the method returns the empty list and the caller
                // does nothing further.
                if (aperturacionConfig != null)
                {
                    //get personas credito de la cuenta
                    ICollection<SosCuentaPerson> ccps = GetSosCuentaPersonList(dbapi, TenantId!.Value, op.PersonId, op.CuentaId);
                    // The person list is fetched with the operation's PersonId and CuentaId.
                    // ShouldAperturate then checks each returned person against the chosen
                    // configuration, and only the persons that pass become copies.
                    foreach (SosCuentaPerson ccp in ccps)
                    {
                        if (ShouldAperturate(aperturacionConfig, ccp))
                        {
                            // Expansion is computed before the copy is added, so the first copy
                            // gets 1 and the second gets 2. The copy gets a new GUID joined to the
                            // tenant id with "@" and keeps the operation's amounts, dates and
                            // reference fields. It takes the linked person's PersonId, points back
                            // through ExpansionFromId and stores the chosen configuration as JSON
                            // in ExpansionConfig.
                            SosCvaOperacion op1 = new()
                            {
                                Id = Guid.NewGuid() + "@" + TenantId,
                                TenantId = TenantId!.Value,
                                CreationTime = op.CreationTime,
                                CreatorUserId = op.CreatorUserId,
                                EsManual = false,
                                Expansion = expandedOps.Count + 1,
                                ExpansionFromId = op.Id,
                                ExpansionConfig = aperturacionConfig.SerializeToJson(),
                                AcumulatorInfo = null,
                                BusinessRules0 = true,
                                OperacionNro = op.OperacionNro,
                                OperacionTipoId = op.OperacionTipoId,
                                FechaOperacion = op.FechaOperacion,
                                FechaInformacion = op.FechaInformacion,
                                PersonId = ccp.PersonId,
                                CuentaId = op.CuentaId,
                                ProductoId = op.ProductoId,
                                OrigenFondosId = op.OrigenFondosId,
                                ModalidadPagoId = op.ModalidadPagoId,
                                CanalOperacionId = op.CanalOperacionId,
                                MonedaOperacionId = op.MonedaOperacionId,
                                MontoMonedaOperacion = op.MontoMonedaOperacion,
                                MontoMonedaLocal = op.MontoMonedaLocal,
                                Coeficiente = op.Coeficiente,
                                EmpresaTransaccionId = op.EmpresaTransaccionId,
                                SucursalTransaccionId = op.SucursalTransaccionId,
                                IdentificacionConcesionarioId = op.IdentificacionConcesionarioId,
                                ProvinciaConcesionarioId = op.ProvinciaConcesionarioId,
                                VehiculoTipoId = op.VehiculoTipoId,
                                VehiculoModelo = op.VehiculoModelo,
                                VehiculoVersion = op.VehiculoVersion,
                                Comentarios = op.Comentarios
                            };
                            // The copy joins the result list before its insert runs. If the insert
                            // throws, the exception leaves the method and the list is never
                            // returned.
                            expandedOps.Add(op1);

                            // The insert leaves out AcumulatorInfo and writes all three stage
                            // flags as 0. The caller's accumulator pass and flag update are what
                            // later mark the copy as processed.
                            var insOpStmt = new InsertStatement(new DatabaseObject("Sos", "CvaOperacion"));
                            insOpStmt.Columns.Add(new SetColumn("Id", DataType.N64CharFixedLength, op1.Id));
                            insOpStmt.Columns.Add(new SetColumn("TenantId", DataType.Int32, op1.TenantId));
                            insOpStmt.Columns.Add(new SetColumn("CreationTime", DataType.DateTimeType, op1.CreationTime));
                            insOpStmt.Columns.Add(new SetColumn("CreatorUserId", DataType.Int64, op1.CreatorUserId));                                                        
                            // A copy is written as not manual regardless of the EsManual value on
                            // the captured operation.
                            insOpStmt.Columns.Add(new SetColumn("EsManual", DataType.Bool, 0));
                            insOpStmt.Columns.Add(new SetColumn("Expansion", DataType.Int32, op1.Expansion));
                            insOpStmt.Columns.Add(new SetColumn("ExpansionFromId", DataType.N64CharFixedLength, op1.ExpansionFromId));
                            insOpStmt.Columns.Add(new SetColumn("ExpansionConfig", DataType.NVarChar, op1.ExpansionConfig));                            
                            insOpStmt.Columns.Add(new SetColumn("SkipBusinessRules0", DataType.Bool, 0));
                            insOpStmt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bool, 0));
                            insOpStmt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bool, 0));
                            insOpStmt.Columns.Add(new SetColumn("OperacionNro", DataType.N64CharFixedLength, op1.OperacionNro));
                            insOpStmt.Columns.Add(new SetColumn("OperacionTipoId", DataType.Int64, op1.OperacionTipoId));
                            insOpStmt.Columns.Add(new SetColumn("FechaOperacion", DataType.DateTimeType, op1.FechaOperacion));
                            insOpStmt.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTimeType, op1.FechaInformacion));
                            insOpStmt.Columns.Add(new SetColumn("PersonId", DataType.Int64, op1.PersonId));
                            // Nullable foreign keys are left out of the insert when they are null,
                            // so the column keeps its database default.
                            if (op1.CuentaId.HasValue) insOpStmt.Columns.Add(new SetColumn("CuentaId", DataType.Int64, op1.CuentaId));
                            if (op1.ProductoId.HasValue) insOpStmt.Columns.Add(new SetColumn("ProductoId", DataType.Int64, op1.ProductoId));
                            if (op1.OrigenFondosId.HasValue) insOpStmt.Columns.Add(new SetColumn("OrigenFondosId", DataType.Int64, op1.OrigenFondosId));
                            insOpStmt.Columns.Add(new SetColumn("ModalidadPagoId", DataType.Int64, op1.ModalidadPagoId));
                            if (op1.CanalOperacionId.HasValue) insOpStmt.Columns.Add(new SetColumn("CanalOperacionId", DataType.Int64, op1.CanalOperacionId));
                            insOpStmt.Columns.Add(new SetColumn("MonedaOperacionId", DataType.Int64, op1.MonedaOperacionId));
                            insOpStmt.Columns.Add(new SetColumn("MontoMonedaOperacion", DataType.Decimal, op1.MontoMonedaOperacion));
                            insOpStmt.Columns.Add(new SetColumn("MontoMonedaLocal", DataType.Decimal, op1.MontoMonedaLocal));
                            insOpStmt.Columns.Add(new SetColumn("Coeficiente", DataType.Double, op1.Coeficiente));
                            insOpStmt.Columns.Add(new SetColumn("EmpresaTransaccionId", DataType.Int32, op1.EmpresaTransaccionId));
                            if (op1.SucursalTransaccionId.HasValue) insOpStmt.Columns.Add(new SetColumn("SucursalTransaccionId", DataType.Int32, op1.SucursalTransaccionId));
                            if (op1.IdentificacionConcesionarioId.HasValue) insOpStmt.Columns.Add(new SetColumn("IdentificacionConcesionarioId", DataType.Int64, op1.IdentificacionConcesionarioId));
                            if (op1.ProvinciaConcesionarioId.HasValue) insOpStmt.Columns.Add(new SetColumn("ProvinciaConcesionarioId", DataType.Int64, op1.ProvinciaConcesionarioId));
                            if (op1.VehiculoTipoId.HasValue) insOpStmt.Columns.Add(new SetColumn("VehiculoTipoId", DataType.Int64, op1.VehiculoTipoId));
                            // Unlike the nullable ids above, the three text columns are added to
                            // the insert even when their values are null.
                            insOpStmt.Columns.Add(new SetColumn("VehiculoModelo", DataType.N64CharFixedLength, op1.VehiculoModelo));
                            insOpStmt.Columns.Add(new SetColumn("VehiculoVersion", DataType.N64CharFixedLength, op1.VehiculoVersion));
                            insOpStmt.Columns.Add(new SetColumn("Comentarios", DataType.N64CharFixedLength, op1.Comentarios));
                            this.ExecuteStatement(dbapi, insOpStmt, "ProcessAperturation - Expanding operation: " + op.Id + " into: " + op1.Id + ", expansion: " + op1.Expansion + ".");

                            // A control record is created for a copy only when the second stage
                            // was requested. The record is marked with stage 0 done and stage 1
                            // pending, so later rules pick the copy up.
                            if (businessRules1)
                            {
                                //crear registro de control de reglas de negocios
                                var person = dbapi.GetPerson(op1.PersonId);
                                // The copy's control record reuses the copy's creation time and
                                // the caller's rules identifier, and it takes person data from the
                                // person row loaded just above for the copy's PersonId.
                                var insBrpStmt = new InsertStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                                // A new GUID plus "@" and the tenant id gives the control record
                                // its own Id, separate from the copy's Id, which is stored in
                                // OperationId.
                                insBrpStmt.Columns.Add(new SetColumn("Id", DataType.N64CharFixedLength, Guid.NewGuid() + "@" + TenantId!.Value));
                                insBrpStmt.Columns.Add(new SetColumn("TenantId", DataType.Int32, op1.TenantId));
                                insBrpStmt.Columns.Add(new SetColumn("CreationTime", DataType.DateTimeType, op1.CreationTime));
                                insBrpStmt.Columns.Add(new SetColumn("OperationId", DataType.N64CharFixedLength, op1.Id));
                                insBrpStmt.Columns.Add(new SetColumn("OperationTableName", DataType.N64CharFixedLength, "CvaOperacion"));
                                insBrpStmt.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.N64CharFixedLength, businessRulesIdentifier));
                                insBrpStmt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bool, 1));
                                insBrpStmt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bool, 0));
                                // The person id comes from the loaded person row, which was looked
                                // up by the copy's PersonId.
                                insBrpStmt.Columns.Add(new SetColumn("PersonId", DataType.Int64, person.Id));
                                // Company and branch ids are written only when they are positive.
                                // A value of zero leaves the column out of the insert.
                                if (person.EmpresaTransId > 0) insBrpStmt.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Int32, person.EmpresaTransId));
                                if (person.SucursalTransId > 0) insBrpStmt.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Int32, person.SucursalTransId));
                                // EmpresaOperacionId is written with no condition, unlike the
                                // person's company id just above.
                                insBrpStmt.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Int32, op1.EmpresaTransaccionId));
                                // SucursalTransaccionId is nullable. A null value makes the lifted
                                // > 0 comparison false, so the column is left out, just as for
                                // zero or negative values.
                                if (op1.SucursalTransaccionId > 0) insBrpStmt.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Int32, op1.SucursalTransaccionId));
                                // The execution id is recorded only when one is present, which
                                // links the copy's control record to the current run.
                                if (ExecutionId.IsPresent()) insBrpStmt.Columns.Add(new SetColumn("ExecutionId", DataType.N64CharFixedLength, ExecutionId));
                                // One control record is inserted per copy, right after that copy's
                                // own insert.
                                this.ExecuteStatement(dbapi, insBrpStmt, "ProcessAperturation - Inserting business rules process control record for op: " + op1.Id + ".");
                            }
                        }
                    }
                }

                // The list is empty when no configuration matched, when the account lookup
                // returned no persons or when none of them passed ShouldAperturate.
                return expandedOps;
            }
            finally
            {
                LogInfo("ProcessAperturation - END");
            }
        }
    }
}
