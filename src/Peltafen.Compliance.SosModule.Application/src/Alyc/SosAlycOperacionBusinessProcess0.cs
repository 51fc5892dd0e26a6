/*
 * Runs the first business-rules pass for one row of Sos.AlycOperacion. It loads the row, rejects a
 * missing row or one that is itself an expansion, and returns early when the row is already
 * processed or flagged to skip. Otherwise it updates accumulators and marks the row and its
 * CaptureBusinessRulesProcessControl record as processed. It then inserts one expansion row per
 * qualifying account holder and runs the same accumulator and flag steps on each one. The
 * accumulator and aperturation steps read configuration caches held by the base class, so the two
 * cache loads must run before either step.
 */
using Abp.Authorization;
using Abp.Dependency;
using Abp.MultiTenancy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Alyc
{
    /// <summary>
    /// ABP treats this process as tenant-side only, and ITransientDependency makes the container
    /// hand out a new instance on each resolve.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosAlycOperacionBusinessProcess0 : SosOperacionBusinessProcess0, ITransientDependency
    {
        #region CONSTRUCTOR
        /// <summary>
        /// All four values go straight to the base class. TenantId and ExecutionId are read later
        /// as inherited members, and the casts of TenantId to int further down need it to be
        /// non-null.
        /// </summary>
        public SosAlycOperacionBusinessProcess0(int? tenantId, long? userId, string executionId, SosBusinesses business) 
            : base(tenantId, userId, executionId, business)
        {
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Entry point for one capture record: brpc supplies the operation id and the identifier
        /// that is stamped on rows. alertConfigurations is copied verbatim onto the parent row and
        /// onto every expansion. businessRules1 decides the BusinessRules1 values written here and
        /// whether expansions get their own process-control rows.
        /// </summary>
        public override void ExecuteBusinessRulesForNewOperation(SqlServerApi dbapi, SosCaptureBusinessRulesProcessControl brpc, string alertConfigurations, bool businessRules1)
        {
            // This check runs before any logging, because the START log line already dereferences
            // brpc.
            if (brpc == null)
            {
                throw new ArgumentNullException(nameof(brpc));
            }

            LogInfo($"ExecuteBusinessRulesForNewOperation - START");
            LogInfo($"ExecuteBusinessRulesForNewOperation - Processing operation: {brpc.OperationId}");

            // The finally block writes the END log on every exit path: a normal finish, either
            // early return and any exception thrown by the validations or the database calls.
            try
            {
                // 1) GET DATA.

                // Configurations.
                LoadAcumulatorConfigCache(dbapi);
                // Both caches must be filled before ProcessAcumulators walks
                // _acumulatorConfigCache and ProcessAperturation searches
                // _aperturacionConfigCache.
                LoadAperturacionCuentaPersonCache(dbapi);

                // The operation.
                var op = LoadOperacion(dbapi, brpc.OperationId);

                // LoadOperacion returns null when no row matches the id, and that case becomes a
                // validation error here.
                if (op == null)
                {
                    throw new ValidationException($"Operation with id: { brpc.OperationId } not found!");
                }

                // Rows with a non-zero Expansion are children created by ProcessAperturation. Only
                // originals (Expansion == 0) may enter here, which keeps an expansion from being
                // expanded again.
                if (op.Expansion != 0)
                {
                    throw new ValidationException($"Operation with id: { brpc.OperationId } invalid! (Expansion != 0)");
                }

                // A row whose BusinessRules0 is already set is left untouched. No accumulator,
                // flag or expansion work is repeated for it, and its process-control record is not
                // updated either.
                if (op.BusinessRules0)
                {
                    LogWarn($"ExecuteBusinessRulesForNewOperation - Operación {brpc.OperationId} omitida, ya fue procesada.");
                    return;
                }

                // Rows flagged to skip also leave the database unchanged, including the
                // process-control record.
                if (op.SkipBusinessRules0) 
                {
                    LogInfo($"ExecuteBusinessRulesForNewOperation - Operación {brpc.OperationId} omitida, marcada para omisión (SkipBusinessRules0 == true).");
                    return;
                }

                // 2) PROCESS ACUMULATORS                
                ProcessAcumulators(dbapi, op);

                // 3) UPDATE DB.
                var probc = new UpdateStatement(new DatabaseObject("Sos", "AlycOperacion"));
                // AlertConfigurations is written as VarChar and the identifier as NVarChar, into
                // the column spelled BusinessRulesIdentfier, which is the same spelling that
                // LoadOperacion selects.
                probc.Columns.Add(new SetColumn("AlertConfigurations", DataType.VarChar, alertConfigurations));
                probc.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.NVarChar, brpc.BusinessRulesIdentifier));
                // Setting BusinessRules0 to 1 is what lets the check above return early if this
                // operation id comes through again.
                probc.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 1));
                // The value is the inverse of the argument. With businessRules1 true the row gets
                // 0; with false it gets 1.
                probc.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, businessRules1 ? 0 : 1));
                // The filter matches on Id alone, so exactly the loaded row is updated, provided
                // Id is unique.
                probc.WhereConditions.Add(
                        new SearchCondition(
                            new ValuePredicate(
                                new PredicateColumn("Id", DataType.NVarChar),
                                ComparisonOperator.Equal,
                                op.Id)));
                // The label passed to ExecuteStatement only describes the statement; the statement
                // itself is probc.
                ExecuteStatement(dbapi, probc, $"Set Op: {op.Id} BusinessRules0 flag");

                // 4) Upadte DB.
                probc = new UpdateStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                // The process-control record is addressed by brpc.Id, not by the operation id, and
                // its BusinessRules0 is always set.
                probc.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 1));
                // BusinessRules1 is only added when the argument is false. When it is true, the
                // column is left out of the SET list and keeps whatever value it already has.
                if (!businessRules1)
                    probc.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, 1));                
                // The Id column is typed NVarChar, matching the string id carried by brpc.
                probc.WhereConditions.Add(
                        new SearchCondition(
                            new ValuePredicate(
                                new PredicateColumn("Id", DataType.NVarChar),
                                ComparisonOperator.Equal,
                                brpc.Id)));
                // This runs after the parent operation is marked, so by the time expansions are
                // created both the operation and its control record show BusinessRules0 = 1.
                ExecuteStatement(dbapi, probc, "Set process control flags");

                // 5) PROCESS APERTURATION.
                List<SosAlycOperacion> expansions = ProcessAperturation(dbapi, brpc.BusinessRulesIdentifier, businessRules1, op);


                // 3) PROCESS ACUMULATORS                
                foreach (SosAlycOperacion e in expansions)
                {
                    // Each expansion carries its own PersonId from the account-person list, so
                    // accumulator ids are computed per holder. The in-memory expansion has
                    // AcumulatorInfo null, since ProcessAperturation never sets it.
                    ProcessAcumulators(dbapi, e);

                    // 3) UPDATE DB.
                    probc = new UpdateStatement(new DatabaseObject("Sos", "AlycOperacion"));
                    // Expansions are stamped with the same alert configuration and identifier as
                    // the parent, making parent and children look alike for later passes.
                    probc.Columns.Add(new SetColumn("AlertConfigurations", DataType.VarChar, alertConfigurations));
                    probc.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.NVarChar, brpc.BusinessRulesIdentifier));
                    probc.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 1));
                    // The same inverse rule as for the parent applies: businessRules1 true writes
                    // 0 here, even on an expansion that ProcessAperturation inserted with
                    // BusinessRules1 = 0.
                    probc.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, businessRules1 ? 0 : 1));
                    probc.WhereConditions.Add(
                            new SearchCondition(
                                new ValuePredicate(
                                    new PredicateColumn("Id", DataType.NVarChar),
                                    ComparisonOperator.Equal,
                                    e.Id)));
                    // An expansion row is inserted with BusinessRules0 = 0, and this update flips
                    // it to 1 only after its accumulators are processed. A failure in between
                    // leaves that expansion unmarked.
                    ExecuteStatement(dbapi, probc, $"Set Op: {e.Id} BusinessRules0 flag");
                }
            }
            finally
            {
                LogInfo($"ExecuteBusinessRulesForNewOperation - END");
            }
        }

        /// <summary>
        /// Returns the single row whose Id equals id, or null when there is none. id must not be
        /// null, because id.Length sizes the parameter.
        /// </summary>
        private SosAlycOperacion LoadOperacion(SqlServerApi dbapi, string id)
        {
            LogInfo($"LoadOperacion - START");
            // The stopwatch wraps only the query and the mapping, and the finally block stops it
            // however the method exits.
            var sw = Stopwatch.StartNew();

            try
            {
                using (var cmd = dbapi.CreateCommand(CommandType.Text))
                {
                    // The ordinals used in the mapping below follow this column order exactly, 0
                    // through 39. Adding or moving a column means renumbering every later GetX
                    // call. The NOLOCK hint reads without taking shared locks.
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
                                                , [FechaConcertacion]
                                                , [FechaLiquidacion]
                                                , [BoletoId]
                                                , [PersonId]
                                                , [CuentaId]
                                                , [ProductoId]
                                                , [OrigenFondosId]
                                                , [ModalidadPagoId]
                                                , [OficialCuentaUserId]
                                                , [MonedaOperacionId]
                                                , [MontoMonedaOperacion]
                                                , [MontoMonedaLocal]
                                                , [Coeficiente]
                                                , [EmpresaTransaccionId]
                                                , [SucursalTransaccionId]
                                                , [PaisTransaccionId]
                                                , [CodigoSwift]
                                                , [BancoCorresponsal]
                                                , [BancoGirado]
                                                , [Cotizacion]
                                                , [BeneficiarioIdentification]
                                                , [BeneficiarioIdentificationTypeId]
                                                , [BusinessRulesIdentfier]
                                                , [SkipBusinessRules0]
                                                , [BusinessRules0]
                                                , [BusinessRules1]
                                                , [CreationTime]
                                                , [CreatorUserId]
                                             FROM [Sos].[AlycOperacion] WITH (NOLOCK) WHERE [Id] = @p_Id";

                    // The parameter size is set to the exact id length, so each distinct length
                    // yields a differently sized NVarChar parameter.
                    cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_Id", SqlDbType.NVarChar) { Value = id, Size = id.Length });

                    using (var reader = dbapi.ExecuteReader(cmd))
                    {
                        // Only the first row is read. If a second row matched, it would be
                        // ignored.
                        if (reader.Read())
                        {
                            // Columns guarded by IsDBNull map to nullable properties. The
                            // unguarded ones, such as PersonId, CuentaId and the four dates, are
                            // read directly, and a NULL in any of them makes the typed getter
                            // throw.
                            return new SosAlycOperacion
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
                                FechaConcertacion = reader.GetDateTime(12),
                                FechaLiquidacion = reader.GetDateTime(13),
                                BoletoId = !reader.IsDBNull(14) ? reader.GetInt64(14) : null,
                                PersonId = reader.GetInt64(15),
                                CuentaId = reader.GetInt64(16),
                                ProductoId = !reader.IsDBNull(17) ? reader.GetInt64(17) : null,
                                OrigenFondosId = !reader.IsDBNull(18) ? reader.GetInt64(18) : null,
                                ModalidadPagoId = !reader.IsDBNull(19) ? reader.GetInt64(19) : null,
                                OficialCuentaUserId = !reader.IsDBNull(20) ? reader.GetInt64(20) : null,
                                MonedaOperacionId = reader.GetInt64(21),
                                MontoMonedaOperacion = reader.GetDecimal(22),
                                MontoMonedaLocal = reader.GetDecimal(23),
                                Coeficiente = !reader.IsDBNull(24) ? reader.GetDouble(24) : null,
                                EmpresaTransaccionId = reader.GetInt32(25),
                                SucursalTransaccionId = !reader.IsDBNull(26) ? reader.GetInt32(26) : null,
                                PaisTransaccionId = !reader.IsDBNull(27) ? reader.GetInt64(27) : null,
                                CodigoSwift = !reader.IsDBNull(28) ? reader.GetString(28) : null,
                                BancoCorresponsal = !reader.IsDBNull(29) ? reader.GetString(29) : null,
                                BancoGirado = !reader.IsDBNull(30) ? reader.GetString(30) : null,
                                Cotizacion = !reader.IsDBNull(31) ? reader.GetString(31) : null,
                                BeneficiarioIdentification = !reader.IsDBNull(32) ? reader.GetString(32) : null,
                                BeneficiarioIdentificationTypeId = !reader.IsDBNull(33) ? reader.GetInt64(33) : null,
                                BusinessRulesIdentfier = !reader.IsDBNull(34) ? reader.GetString(34) : null,
                                SkipBusinessRules0 = reader.GetBoolean(35),
                                BusinessRules0 = reader.GetBoolean(36),
                                BusinessRules1 = reader.GetBoolean(37),
                                CreationTime = reader.GetDateTime(38),
                                CreatorUserId = !reader.IsDBNull(39) ? reader.GetInt64(39) : null
                            };
                        }
                    }
                }
                // This is reached only when reader.Read() finds no row.
                return null;
            }
            finally
            {
                sw.Stop();
                // The warning fires at 10 ms or more. A 9 ms load logs nothing, while a 12 ms load
                // logs "[PERF] LoadOperacion took: 12 ms".
                if (sw.ElapsedMilliseconds > 9)
                {
                    LogWarn($"[PERF] LoadOperacion took: { sw.ElapsedMilliseconds } ms");
                }
                LogInfo($"LoadOperacion - END");
            }
        }

        /// <summary>
        /// Adds op to every accumulator whose configuration covers its operation type. It upserts
        /// each computed accumulator and records the touched accumulator refs in the op row's
        /// AcumulatorInfo column.
        /// </summary>
        private void ProcessAcumulators(SqlServerApi dbapi, SosAlycOperacion op)
        {
            LogInfo($"ProcessAcumulators - START");

            LogInfo($"ProcessAcumulators - Procesing operation: {op.Id}.");             

            try
            {
                // 1) LOAD OP INFO - GET ACUMULATORS PROCESSED IN PREVIOUS EXECUTION (CASE BUSINESS RULES PROCESSING RESUME)
                SosAcumulatorRefCollection acumulatorInfo = op.AcumulatorInfo.DeserializeFromJson<SosAcumulatorRefCollection>(new SosAcumulatorRefCollection());

                // 2) COMPUTE IDs FOR APPLICABLE ACUMULATOR CONFIGS
                foreach (SosAcumulatorConfigurationDto ac in _acumulatorConfigCache)
                {
                    // Check opType
                    var aco = ac.OpTypes.FirstOrDefault(x => x.OpTypeId == op.OperacionTipoId);

                    if (aco == null)
                        continue;

                    // Compute acumulator Ids.
                    var aclist = ComputeAcumulatorIds(ac, op.PersonId, new SosAlycOperacionDataModel(op));

                    foreach (var a in aclist)
                    {
                        // Set Op info
                        acumulatorInfo.AddIfNotExists(new SosAcumulatorRef(a.Id, aco.Operation));

                        // Casting TenantId to int throws InvalidOperationException when TenantId
                        // is null.
                        a.TenantId = (int) TenantId!;
                        // Every accumulator receives the operation's local-currency amount as
                        // Total, whatever the operation currency. For example, an op with
                        // MontoMonedaLocal 1500 upserts each computed accumulator with Total 1500.
                        a.Total = op.MontoMonedaLocal;

                        UpsertAcumulator(dbapi, a, aco.Operation);
                    }

                    if (aclist.Any())
                    {
                        // These two updates happen once per config that produced ids. With two
                        // matching configs, AcumulatorInfo is written twice, and the second write
                        // holds the refs of both.
                        UpdateAcumulatorConfigurationStartDateTime(dbapi, ac.Id, op.FechaOperacion);
                        UpdateOperationAcumulatorInfo(dbapi, "AlycOperacion", op.Id, acumulatorInfo);
                    }
                }
            }
            finally
            {
                LogInfo($"ProcessAcumulators - END");
            }
        }

        /// <summary>
        /// Creates and inserts one expansion row per account holder that passes ShouldAperturate,
        /// and returns them in insertion order. The list is empty when no aperturation config
        /// applies or no holder qualifies.
        /// </summary>
        private List<SosAlycOperacion> ProcessAperturation(SqlServerApi dbapi, string businessRulesIdentifier, bool businessRules1, SosAlycOperacion op)
        {
            LogInfo($"ProcessAperturation - START");
            LogInfo($"ProcessAperturation - Procesing operation: {op.Id}.");

            try
            {
                // The initial capacity of 32 only presizes the list. More expansions than that are
                // still added.
                var expansions = new List<SosAlycOperacion>(32);
                // A config for the operation's company wins. Otherwise the first config with no
                // EmpresaId is used. For example, with configs for EmpresaId 3 and for null, an op
                // from company 3 gets the first and one from company 5 gets the second.
                var acinfo = _aperturacionConfigCache.FirstOrDefault(x => x.EmpresaId == op.EmpresaTransaccionId);
                acinfo ??= _aperturacionConfigCache.FirstOrDefault(x => !x.EmpresaId.HasValue);

                if (acinfo != null)
                {
                    // Holders are looked up by tenant, PersonId and CuentaId, and each one is
                    // filtered against the chosen config.
                    foreach (SosCuentaPerson scp in GetSosCuentaPersonList(dbapi, (int)TenantId!, op.PersonId, op.CuentaId))
                    {
                        if (!ShouldAperturate(acinfo, scp))
                            continue;

                        // Expansion is numbered from the count before this add, so it runs 1, 2, 3
                        // with no gaps even when holders are skipped. With three holders and the
                        // second skipped, the expansions are 1 and 2. Only PersonId comes from the
                        // holder; every other business field is copied from op.
                        var ac = new SosAlycOperacion
                        {
                            Id = $"{Guid.NewGuid()}@{TenantId}",
                            TenantId = (int)TenantId,
                            CreationTime = op.CreationTime,
                            CreatorUserId = op.CreatorUserId,
                            EsManual = false,
                            Expansion = expansions.Count + 1,
                            ExpansionFromId = op.Id, 
                            ExpansionConfig = acinfo.SerializeToJson(),
                            AcumulatorInfo = null,
                            AlertConfigurations = null,
                            BusinessRulesIdentfier = null,
                            BusinessRules0 = false,
                            BusinessRules1 = false,
                            OperacionNro = op.OperacionNro,
                            OperacionTipoId = op.OperacionTipoId,
                            FechaOperacion = op.FechaOperacion,
                            FechaInformacion = op.FechaInformacion,
                            FechaConcertacion = op.FechaConcertacion,
                            FechaLiquidacion = op.FechaLiquidacion,
                            BoletoId = op.BoletoId,
                            PersonId = scp.PersonId,
                            CuentaId = op.CuentaId,
                            ProductoId = op.ProductoId,
                            OrigenFondosId = op.OrigenFondosId,
                            ModalidadPagoId = op.ModalidadPagoId,
                            OficialCuentaUserId = op.OficialCuentaUserId,
                            MonedaOperacionId = op.MonedaOperacionId,
                            MontoMonedaOperacion = op.MontoMonedaOperacion,
                            MontoMonedaLocal = op.MontoMonedaLocal,
                            Coeficiente = op.Coeficiente,
                            EmpresaTransaccionId = op.EmpresaTransaccionId,
                            SucursalTransaccionId = op.SucursalTransaccionId,
                            PaisTransaccionId = op.PaisTransaccionId,
                            CodigoSwift = op.CodigoSwift,
                            BancoCorresponsal = op.BancoCorresponsal,
                            BancoGirado = op.BancoGirado,
                            Cotizacion = op.Cotizacion,
                            BeneficiarioIdentification = op.BeneficiarioIdentification,
                            BeneficiarioIdentificationTypeId = op.BeneficiarioIdentificationTypeId
                        };

                        // The object is added to the list before its INSERT runs. The caller then
                        // processes accumulators and flags for each listed expansion.
                        expansions.Add(ac);

                        // Save.
                        var probc = new InsertStatement(new DatabaseObject("Sos", "AlycOperacion"));
                        probc.Columns.Add(new SetColumn("Id", DataType.NVarChar, ac.Id));
                        probc.Columns.Add(new SetColumn("TenantId", DataType.Int, ac.TenantId));
                        probc.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, ac.CreationTime));
                        probc.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, ac.CreatorUserId));
                        probc.Columns.Add(new SetColumn("EsManual", DataType.Bit, 0));
                        probc.Columns.Add(new SetColumn("Expansion", DataType.Int, ac.Expansion));
                        probc.Columns.Add(new SetColumn("ExpansionFromId", DataType.NVarChar, ac.ExpansionFromId));
                        probc.Columns.Add(new SetColumn("ExpansionConfig", DataType.VarChar, ac.ExpansionConfig));

                        // False Columns
                        probc.Columns.Add(new SetColumn("SkipBusinessRules0", DataType.Bit, 0));

                        // Default for new info
                        probc.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 0));
                        // Both flags start at 0 in the inserted row. AcumulatorInfo,
                        // AlertConfigurations and BusinessRulesIdentfier are not inserted and are
                        // filled by the caller's later updates.
                        probc.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, 0));

                        // Operations info
                        probc.Columns.Add(new SetColumn("OperacionNro", DataType.NVarChar, ac.OperacionNro));
                        probc.Columns.Add(new SetColumn("OperacionTipoId", DataType.BigInt, ac.OperacionTipoId));
                        probc.Columns.Add(new SetColumn("FechaOperacion", DataType.DateTime, ac.FechaOperacion));
                        probc.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTime, ac.FechaInformacion));
                        probc.Columns.Add(new SetColumn("FechaConcertacion", DataType.DateTime, ac.FechaConcertacion));
                        probc.Columns.Add(new SetColumn("FechaLiquidacion", DataType.DateTime, ac.FechaLiquidacion));

                        // Nullable values are left out of the INSERT when they have no value,
                        // instead of being written as explicit nulls. The same pattern repeats for
                        // each optional column below.
                        if (ac.BoletoId.HasValue)
                            probc.Columns.Add(new SetColumn("BoletoId", DataType.BigInt, ac.BoletoId));

                        probc.Columns.Add(new SetColumn("PersonId", DataType.BigInt, ac.PersonId));
                        probc.Columns.Add(new SetColumn("CuentaId", DataType.BigInt, ac.CuentaId));

                        if (ac.ProductoId.HasValue)
                            probc.Columns.Add(new SetColumn("ProductoId", DataType.BigInt, ac.ProductoId));

                        if (ac.OrigenFondosId.HasValue)
                            probc.Columns.Add(new SetColumn("OrigenFondosId", DataType.BigInt, ac.OrigenFondosId));

                        if (ac.ModalidadPagoId.HasValue)
                            probc.Columns.Add(new SetColumn("ModalidadPagoId", DataType.BigInt, ac.ModalidadPagoId));

                        if (ac.OficialCuentaUserId.HasValue)
                            probc.Columns.Add(new SetColumn("OficialCuentaUserId", DataType.BigInt, ac.OficialCuentaUserId));

                        probc.Columns.Add(new SetColumn("MonedaOperacionId", DataType.BigInt, ac.MonedaOperacionId));
                        // Both decimal amounts are sent with DataType.Double, and Coeficiente with
                        // DataType.Float.
                        probc.Columns.Add(new SetColumn("MontoMonedaOperacion", DataType.Double, ac.MontoMonedaOperacion));
                        probc.Columns.Add(new SetColumn("MontoMonedaLocal", DataType.Double, ac.MontoMonedaLocal));
                        
                        if (ac.Coeficiente.HasValue)
                            probc.Columns.Add(new SetColumn("Coeficiente", DataType.Float, ac.Coeficiente));

                        probc.Columns.Add(new SetColumn("EmpresaTransaccionId", DataType.Int, ac.EmpresaTransaccionId));

                        if (ac.SucursalTransaccionId.HasValue)
                            probc.Columns.Add(new SetColumn("SucursalTransaccionId", DataType.Int, ac.SucursalTransaccionId));

                        if (ac.PaisTransaccionId.HasValue)
                            probc.Columns.Add(new SetColumn("PaisTransaccionId", DataType.BigInt, ac.PaisTransaccionId));

                        // String columns are added only when IsPresent holds for their value.
                        if (ac.CodigoSwift.IsPresent())
                            probc.Columns.Add(new SetColumn("CodigoSwift", DataType.NVarChar, ac.CodigoSwift));

                        if (ac.BancoCorresponsal.IsPresent())
                            probc.Columns.Add(new SetColumn("BancoCorresponsal", DataType.NVarChar, ac.BancoCorresponsal));

                        if (ac.BancoGirado.IsPresent())
                            probc.Columns.Add(new SetColumn("BancoGirado", DataType.NVarChar, ac.BancoGirado));

                        if (ac.Cotizacion.IsPresent())
                            probc.Columns.Add(new SetColumn("Cotizacion", DataType.NVarChar, ac.Cotizacion));

                        if (ac.BeneficiarioIdentification.IsPresent())
                            probc.Columns.Add(new SetColumn("BeneficiarioIdentification", DataType.NVarChar, ac.BeneficiarioIdentification));

                        if (ac.BeneficiarioIdentificationTypeId.HasValue)
                            probc.Columns.Add(new SetColumn("BeneficiarioIdentificationTypeId", DataType.BigInt, ac.BeneficiarioIdentificationTypeId));

                        // The expansion row is inserted before any process-control row that points
                        // to it through OperationId.
                        ExecuteStatement(dbapi, probc, $"ProcessAperturation - Expanding operation: { op.Id } into: { ac.Id }, expansion: { ac.Expansion }.");

                        // A pending control row is created per expansion only when businessRules1
                        // is true. It is inserted with BusinessRules0 = 1 and BusinessRules1 = 0,
                        // and it links back through OperationId and OperationTableName
                        // "AlycOperacion".
                        if (businessRules1)
                        {
                            // Person.
                            var person = dbapi.GetPerson(ac.PersonId);

                            // BusinessRules Pendientes
                            probc = new InsertStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                            // Control row ids follow the same Guid@TenantId form as the expansion
                            // ids.
                            probc.Columns.Add(new SetColumn("Id", DataType.NVarChar, $"{Guid.NewGuid()}@{TenantId}"));
                            probc.Columns.Add(new SetColumn("TenantId", DataType.Int, ac.TenantId));
                            probc.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, ac.CreationTime));
                            probc.Columns.Add(new SetColumn("OperationId", DataType.NVarChar, ac.Id));
                            probc.Columns.Add(new SetColumn("OperationTableName", DataType.NVarChar, "AlycOperacion"));
                            // The identifier is the caller's value, passed in rather than read
                            // from the expansion, which has BusinessRulesIdentfier null at this
                            // point.
                            probc.Columns.Add(new SetColumn("BusinessRulesIdentifier", DataType.NVarChar, businessRulesIdentifier));
                            probc.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 1));
                            probc.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, 0));
                            probc.Columns.Add(new SetColumn("PersonId", DataType.BigInt, person.Id));

                            // Company and branch ids of zero or below are left out of the INSERT.
                            if (person.EmpresaTransId > 0)
                                probc.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Int, person.EmpresaTransId));

                            if (person.SucursalTransId > 0)
                                probc.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Int, person.SucursalTransId));

                            probc.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Int, ac.EmpresaTransaccionId));

                            // SucursalTransaccionId is an int?, and the lifted > comparison is
                            // false for null, so a missing branch is omitted just like one of zero
                            // or below.
                            if (ac.SucursalTransaccionId > 0)
                                probc.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Int, ac.SucursalTransaccionId));

                            // ExecutionId is added only when IsPresent holds for it, linking the
                            // control row to the current run.
                            if (ExecutionId.IsPresent())
                                probc.Columns.Add(new SetColumn("ExecutionId", DataType.NVarChar, ExecutionId));

                            ExecuteStatement(dbapi, probc, $"ProcessAperturation - Inserting business rules process control record for op: { ac.Id }.");
                        }
                    }
                }

                // The list holds only expansions whose INSERT succeeded. An exception partway
                // through propagates, and rows already inserted stay in the database.
                return expansions;
            }
            finally
            {
                LogInfo($"ProcessAperturation - END");
            }
        }
        #endregion
    }
}
