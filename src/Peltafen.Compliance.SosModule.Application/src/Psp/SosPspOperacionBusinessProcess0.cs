/*
 * Runs the first business-rules stage for one captured PSP operation and, when the operation has
 * an account, expands it into one new operation row per qualifying account holder.
 * ExecuteBusinessRulesForNewOperation drives the flow: it reloads the accumulator and
 * account-opening configuration caches, reads the operation row, and stops early if the row was
 * already processed or is marked to skip. Otherwise it updates accumulators, flags the operation
 * and its capture control record, then calls ProcessAperturation, which inserts the expanded rows.
 * Each expanded row then gets its own accumulator pass and flag update. The inherited caches must
 * be loaded first because both ProcessAcumulators and ProcessAperturation iterate them, and all
 * writes go through ExecuteStatement on the same dbapi.
 */
using System;
using Peltafen.Compliance;
using Peltafen.Compliance.Errors;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Domain.Entities;
using Peltafen.Compliance.Data.Query;
using System.Diagnostics;
using Peltafen.Compliance.People;
using System.Text.Json;
using System.Data;
using Peltafen.Compliance.Data;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.SosModule.Parametrization;
using Abp.MultiTenancy;
using System.Data.SqlTypes;
using System.Drawing;
using System.Linq;

namespace Peltafen.Compliance.SosModule.Psp
{
    /// <summary>
    /// Tenant-side business process for PSP operations; as an ABP transient dependency, a fresh
    /// instance is created each time it is resolved, so the configuration caches filled during a
    /// run belong to that instance.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosPspOperacionBusinessProcess0
        : SosOperacionBusinessProcess0, ITransientDependency
    {
        /// <summary>
        /// All arguments go straight to the base class; the methods below read TenantId.Value, so
        /// constructing with a null tenantId makes them throw InvalidOperationException once
        /// processing starts.
        /// </summary>
        public SosPspOperacionBusinessProcess0(int? tenantId, long? userId, string executionId, SosBusinesses business)
            : base(tenantId, userId, executionId, business)
        {
        }

        /// <summary>
        /// Processes the operation named by brpc.OperationId, and businessRules1 controls both the
        /// flag values written and whether expanded operations get control records. When
        /// businessRules1 is true, the operation rows get BusinessRules1 = 0, the control record's
        /// BusinessRules1 is left unchanged, and each expanded operation gets a new control record.
        /// When it is false, both rows get BusinessRules1 = 1 and no control records are created.
        /// </summary>
        public override void ExecuteBusinessRulesForNewOperation(SqlServerApi dbapi, SosCaptureBusinessRulesProcessControl brpc, string alertConfigurations, bool businessRules1)
        {
            // The control record supplies the operation id, the identifier and its own Id, so
            // nothing can proceed without it.
            if(brpc == null)
                throw new ArgumentNullException(nameof(brpc));

            LogInfo("ExecuteBusinessRulesForNewOperation - START");
            LogInfo("ExecuteBusinessRulesForNewOperation - Processing operation: " + brpc.OperationId);

            try
            {
                // The caches are reloaded on every call, so configuration changes made between
                // runs are picked up; this must happen before ProcessAcumulators and
                // ProcessAperturation, which read them.
                LoadAcumulatorConfigCache(dbapi);
                LoadAperturacionCuentaPersonCache(dbapi);

                //Load operation details
                UpdateStatement stmt;

                // LoadOperacion returns null when no row has this Id, which is turned into a
                // ValidationException here.
                var op = this.LoadOperacion(dbapi, brpc.OperationId);
                if(op == null)
                    throw new ValidationException("Operation with id: " + brpc.OperationId + " not found!");
                // ProcessAperturation numbers its generated rows from 1 upward, so any non-zero
                // Expansion marks a generated row, which must not be expanded or accumulated again
                // as if it were new.
                if(op.Expansion != 0)
                    //Operations with an expansion value != 0 are expanded operations created by the system
                    throw new ValidationException("Operation with id: " + brpc.OperationId + " invalid! (Expansion != 0)");
                // Returning here writes nothing, so an operation that already has BusinessRules0
                // set is not added to the accumulators a second time; the control record is also
                // left untouched.
                if(op.BusinessRules0) {
                    //Operation already processed
                    this.LogWarn("ExecuteBusinessRulesForNewOperation - Operación " + brpc.OperationId + " omitida, ya fue procesada.");
                    return;
                }
                // As with the already-processed case, neither the operation nor the control record
                // is updated when the skip flag is set.
                if(op.SkipBusinessRules0) {
                    this.LogInfo("ExecuteBusinessRulesForNewOperation - Operación " + brpc.OperationId + " omitida, marcada para omisión (SkipBusinessRules0 == true).");
                    return;
                }

                // Accumulators are updated before the flag is written; if they throw, the
                // exception propagates and the operation keeps BusinessRules0 = 0.
                this.ProcessAcumulators(dbapi, op);

                //Update op AlertConfigurations field
                stmt = new UpdateStatement(new DatabaseObject("Sos", "PspOperacion"));
                stmt.Columns.Add(new SetColumn("AlertConfigurations", DataType.NVARCHARMAX, alertConfigurations));
                stmt.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.NVARCHARMAX, brpc.BusinessRulesIdentifier));
                stmt.Columns.Add(new SetColumn("BusinessRules0", DataType.TINYINT, 1));    //'Reglas de negocio procesadas' = true
                // The value is inverted: businessRules1 true writes 0 and false writes 1.
                stmt.Columns.Add(new SetColumn("BusinessRules1", DataType.TINYINT, businessRules1 ? 0 : 1));  //'Operación manual pendiente de revisión' = true or not determined yet
                stmt.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equals, op.Id, true)));
                this.ExecuteStatement(dbapi, stmt, "Set Op: " + op.Id + " BusinessRules0 flag");

                //Update Capture control record
                stmt = new UpdateStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                // The control record is marked as processed in a separate statement, after the
                // operation row has been updated.
                stmt.Columns.Add(new SetColumn("BusinessRules0", DataType.TINYINT, 1));    //'Reglas de negocio procesadas' = true
                // BusinessRules1 is only written when businessRules1 is false; otherwise the
                // record keeps whatever value it already has.
                if(!businessRules1)
                {
                    stmt.Columns.Add(new SetColumn("BusinessRules1", DataType.TINYINT, 1));  //'Operación manual pendiente de revisión' = true or not determined yet
                }
                // Matches on the control record's own Id, which differs from the OperationId used
                // to load the operation.
                stmt.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equals, brpc.Id, true)));
                this.ExecuteStatement(dbapi, stmt, "Set process control flags");

                // CuentaId is nullable, and a lifted comparison with null yields false, so
                // operations with no account, or a zero or negative account id, are never
                // expanded.
                if(op.CuentaId > 0)
                {
                    //Process aperturations
                    var newOps = this.ProcessAperturation(dbapi, brpc.BusinessRulesIdentifier, businessRules1, op);
                    //Update generate operations
                    foreach(var eop in newOps) {
                        // Each expanded operation carries a holder's PersonId, so accumulators are
                        // computed for that person rather than for the original operation's
                        // person.
                        this.ProcessAcumulators(dbapi, eop);

                        //Update op AlertConfigurations field
                        stmt = new UpdateStatement(new DatabaseObject("Sos", "PspOperacion"));
                        stmt.Columns.Add(new SetColumn("AlertConfigurations", DataType.NVARCHARMAX, alertConfigurations));
                        stmt.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.NVARCHAR, brpc.BusinessRulesIdentifier));
                        stmt.Columns.Add(new SetColumn("BusinessRules0", DataType.TINYINT, 1));    //'Reglas de negocio procesadas' = true
                        stmt.Columns.Add(new SetColumn("BusinessRules1", DataType.TINYINT, businessRules1 ? 0 : 1));  //'Operación manual pendiente de revisión' = true or not determined yet
                        stmt.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equals, eop.Id, true)));
                        // ProcessAperturation inserted these rows with BusinessRules0 = 0; this
                        // update sets the flag to 1 only after the row's accumulators have been
                        // updated.
                        this.ExecuteStatement(dbapi, stmt, "Set Op: " + eop.Id + " BusinessRules0 flag");
                    }
                }
            }
            finally
            {
                LogInfo("ExecuteBusinessRulesForNewOperation - END");
            }
        }

        /// <summary>
        /// Reads one operation row by Id and maps it by column position into a SosPspOperacion, or
        /// returns null when no row matches. A null id throws a NullReferenceException at id.Length
        /// while the parameter is being built. The NOLOCK hint means the read can see uncommitted
        /// data.
        /// </summary>
        private SosPspOperacion LoadOperacion(SqlServerApi dbapi, string id)
        {
            LogInfo("LoadOperacion - START");
            var sw = Stopwatch.StartNew();

            try
            {
                using(var cmd = dbapi.CreateCommand(CommandType.Text, 0))
                {
                    // The reader below maps values by ordinal, so these column positions must stay
                    // in step with the indexes used there; inserting a column in the middle shifts
                    // every index after it.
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
                                                , [ModalidadPagoId]
                                                , [CanalOperacionId]
                                                , [ActividadPersonaId]
                                                , [MonedaOperacionId]
                                                , [MontoMonedaOperacion]
                                                , [MontoMonedaLocal]
                                                , [Coeficiente]
                                                , [EmpresaTransaccionId]
                                                , [SucursalTransaccionId]
                                                , [TarjetaNro]
                                                , [PaisOrigenId]
                                                , [PaisDestinoId]
                                                , [IdTributariaOrigen]
                                                , [IdTributariaDestino]
                                                , [CbuOrigen]
                                                , [CbuDestino]
                                                , [TipoCbuDestinoId]
                                                , [TipoCbuOrigenId]
                                                , [BusinessRulesIdentfier]
                                                , [SkipBusinessRules0]
                                                , [BusinessRules0]
                                                , [BusinessRules1]
                                                , [CreationTime]
                                                , [CreatorUserId]
                                             FROM [Sos].[PspOperacion] WITH (NOLOCK) WHERE [Id] = @p_Id";
                    // The parameter size is the exact length of the id, so the NVarChar parameter
                    // fits the value as given.
                    cmd.Parameters.Add(new SqlParameter {
                        ParameterName = "@p_Id",
                        SqlDbType = System.Data.SqlDbType.NVarChar,
                        Value = id,
                        Size = id.Length
                    });
                    // Only the first row returned is mapped; a query that matches nothing falls
                    // through to the null return.
                    using(var rd = dbapi.ExecuteReader(cmd))
                        if(rd.Read())
                            return new SosPspOperacion {
                                //General
                                Id = rd.GetString(0),
                                TenantId = rd.GetInt32(1),
                                EsManual = rd.GetBoolean(2),
                                Expansion = rd.GetInt32(3),
                                ExpansionFromId = rd.IsDBNull(4) ? null : rd.GetString(4),
                                ExpansionConfig = rd.IsDBNull(5) ? null : rd.GetString(5),
                                AcumulatorInfo = rd.IsDBNull(6) ? null : rd.GetString(6),
                                AlertConfigurations = rd.IsDBNull(7) ? null : rd.GetString(7),
                                //Operación
                                OperacionNro = rd.GetString(8),
                                OperacionTipoId = rd.GetInt64(9),
                                FechaOperacion = rd.GetDateTime(10),
                                FechaInformacion = rd.GetDateTime(11),
                                PersonId = rd.GetInt64(12),
                                CuentaId = rd.IsDBNull(13) ? null : rd.GetInt64(13),
                                ProductoId = rd.IsDBNull(14) ? null : rd.GetInt64(14),
                                ModalidadPagoId = rd.IsDBNull(15) ? null : rd.GetInt64(15),
                                CanalOperacionId = rd.IsDBNull(16) ? null : rd.GetInt64(16),
                                ActividadPersonaId = rd.IsDBNull(17) ? null : rd.GetInt64(17),
                                MonedaOperacionId = rd.GetInt64(18),
                                MontoMonedaOperacion = rd.GetDecimal(19),
                                MontoMonedaLocal = rd.GetDecimal(20),
                                Coeficiente = rd.IsDBNull(21) ? null : rd.GetDouble(21),
                                EmpresaTransaccionId = rd.GetInt32(22),
                                SucursalTransaccionId = rd.IsDBNull(23) ? null : rd.GetInt32(23),
                                TarjetaNro = rd.IsDBNull(24) ? null : rd.GetString(24),
                                PaisOrigenId = rd.IsDBNull(25) ? null : rd.GetInt64(25),
                                PaisDestinoId = rd.IsDBNull(26) ? null : rd.GetInt64(26),
                                IdTributariaOrigen = rd.IsDBNull(27) ? null : rd.GetString(27),
                                IdTributariaDestino = rd.IsDBNull(28) ? null : rd.GetString(28),
                                CbuOrigen = rd.IsDBNull(29) ? null : rd.GetString(29),
                                CbuDestino = rd.IsDBNull(30) ? null : rd.GetString(30),
                                TipoCbuDestinoId = rd.IsDBNull(31) ? null : rd.GetInt64(31),
                                TipoCbuOrigenId = rd.IsDBNull(32) ? null : rd.GetInt64(32),
                                BusinessRulesIdentfier = rd.IsDBNull(33) ? null : rd.GetString(33),
                                SkipBusinessRules0 = rd.GetBoolean(34),
                                BusinessRules0 = rd.GetBoolean(35),
                                BusinessRules1 = rd.GetBoolean(36),
                                CreationTime = rd.GetDateTime(37),
                                CreatorUserId = rd.IsDBNull(38) ? null : rd.GetInt64(38)
                            };
                }

                //Return null if no rows were found
                return null;
            }
            finally
            {
                sw.Stop();
                // The threshold is exclusive, so a load that takes 10 ms or more is logged as a
                // performance warning.
                if(sw.ElapsedMilliseconds > 9)
                    this.LogWarn($"[PERF] LoadOperacion took: {sw.ElapsedMilliseconds} ms");
                LogInfo("LoadOperacion - END");
            }
        }

        /// <summary>
        /// For each cached accumulator configuration whose operation types include this operation's
        /// type, computes the affected accumulators and upserts each one with the operation's local
        /// amount. It then advances the configuration's start date and writes the merged
        /// accumulator references back to the operation row. Configurations with no matching type,
        /// or that produce no accumulators, leave the database untouched.
        /// </summary>
        private void ProcessAcumulators(SqlServerApi dbapi, SosPspOperacion op)
        {
            //Process Acumulators
            LogInfo("ProcessAcumulators - START");
            LogInfo("ProcessAcumulators - Procesing operation: " + op.Id + ".");

            try
            {
                //Deserialize op.AcumulatorInfo to determine what aracumulators need to be updated;
                var aracumulators = op.AcumulatorInfo.DeserializeFromJson<SosAcumulatorRefCollection>(new SosAcumulatorRefCollection());

                //Update Acumulators
                foreach(var aconf in this._acumulatorConfigCache) {
                    // Only the first matching operation-type entry of each configuration is used,
                    // and its Operation value is passed both to the reference and to the upsert.
                    var aopt = aconf.OpTypes.FirstOrDefault(x => x.OpTypeId == op.OperacionTipoId);
                    if(aopt != null) {
                        //If the operation type matches the acumulator operation type we need to process it
                        var acumulators = this.ComputeAcumulatorIds(aconf, op.PersonId, new SosPspOperacionDataModel(op));
                        foreach(var accumulator in acumulators) {
                            //Add the reference to be serialized in the op field 'AcumulatorInfo' later on
                            aracumulators.AddIfNotExists(new SosAcumulatorRef(accumulator.Id, aopt.Operation));

                            accumulator.TenantId = this.TenantId.Value;
                            // The accumulator's Total is overwritten with this operation's local
                            // amount, for example 1500.00; UpsertAcumulator receives it together
                            // with the Operation value to apply.
                            accumulator.Total = op.MontoMonedaLocal;
                            this.UpsertAcumulator(dbapi, accumulator, aopt.Operation);
                        }

                        // The start date and the operation's AcumulatorInfo are only written when
                        // at least one accumulator was produced.
                        if(acumulators.Any()) {
                            this.UpdateAcumulatorConfigurationStartDateTime(dbapi, aconf.Id, op.FechaOperacion);

                            //Update op AcumulatorInfo field
                            //Serialize and update operation acumulator info
                            this.UpdateOperationAcumulatorInfo(dbapi, "PspOperacion", op.Id, aracumulators);
                        }
                    }
                }
            }
            finally
            {
                this.LogInfo("ProcessAcumulators - END");
            }
        }

        /// <summary>
        /// Picks one account-opening configuration for the operation's company, loads the holders
        /// of the operation's account, and inserts one new operation row for each holder that
        /// ShouldAperturate accepts. When businessRules1 is true, each new row also gets a control
        /// record. The new operations are returned in insertion order so the caller can accumulate
        /// and flag them; without a configuration, nothing is inserted and an empty list is
        /// returned.
        /// </summary>
        private List<SosPspOperacion> ProcessAperturation(
            SqlServerApi dbapi
            , string businessRulesIdentifier
            , bool businessRules1
            , SosPspOperacion op)
        {
            //Process Aperturation
            LogInfo("ProcessAperturation - START");
            LogInfo("ProcessAperturation - Procesing operation: " + op.Id + ".");

            try
            {
                //Determine the corresponding Aperturacion configuration for this operation
                var aconf =
                    //Try to get by matching EmpresaId
                    this._aperturacionConfigCache.FirstOrDefault(x => x.EmpresaId == op.EmpresaTransaccionId)
                    //If not found, then try to get with no EmpresaId associated (empty CompanyInfo or empty EmpresaId within CompanyInfo collection)
                    ?? this._aperturacionConfigCache.FirstOrDefault(x => !x.EmpresaId.HasValue);
                if(aconf != null) {
                    //Load cuenta person list
                    var cuentaPersonList = GetSosCuentaPersonList(dbapi, this.TenantId.Value, op.PersonId, op.CuentaId);
                    // The capacity of 32 is only an initial size; the list grows as needed.
                    var newOps = new List<SosPspOperacion>(32);
                    foreach(var cuentaPerson in cuentaPersonList) {

                        // Holders that ShouldAperturate rejects are skipped without using an
                        // expansion number.
                        if(ShouldAperturate(aconf, cuentaPerson))
                        {
                            // Each generated Id is a new GUID followed by "@" and the tenant id.
                            var eop = new SosPspOperacion {
                                Id = $"{Guid.NewGuid()}@{TenantId}",
                                TenantId = this.TenantId.Value,
                                CreationTime = op.CreationTime,
                                CreatorUserId = op.CreatorUserId,
                                EsManual = false,
                                Expansion = newOps.Count + 1,
                                ExpansionFromId = op.Id,
                                ExpansionConfig = aconf.SerializeToJson(),
                                AcumulatorInfo = null,
                                BusinessRulesIdentfier = null,
                                SkipBusinessRules0 = false,
                                BusinessRules0 = true,
                                BusinessRules1 = false,
                                OperacionNro = op.OperacionNro,
                                OperacionTipoId = op.OperacionTipoId,
                                FechaOperacion = op.FechaOperacion,
                                FechaInformacion = op.FechaInformacion,
                                PersonId = cuentaPerson.PersonId,
                                CuentaId = op.CuentaId,
                                ProductoId = op.ProductoId,
                                ModalidadPagoId = op.ModalidadPagoId,
                                CanalOperacionId = op.CanalOperacionId,
                                ActividadPersonaId = op.ActividadPersonaId,
                                MonedaOperacionId = op.MonedaOperacionId,
                                MontoMonedaOperacion = op.MontoMonedaOperacion,
                                MontoMonedaLocal = op.MontoMonedaLocal,
                                Coeficiente = op.Coeficiente,
                                EmpresaTransaccionId = op.EmpresaTransaccionId,
                                SucursalTransaccionId = op.SucursalTransaccionId,
                                TarjetaNro = op.TarjetaNro,
                                PaisOrigenId = op.PaisOrigenId,
                                PaisDestinoId = op.PaisDestinoId,
                                IdTributariaOrigen = op.IdTributariaOrigen,
                                IdTributariaDestino = op.IdTributariaDestino,
                                CbuOrigen = op.CbuOrigen,
                                CbuDestino = op.CbuDestino,
                                TipoCbuOrigenId = op.TipoCbuOrigenId,
                                TipoCbuDestinoId = op.TipoCbuDestinoId
                            };
                            newOps.Add(eop);

                            //Insert expanded operation to DB
                            var stmt = new InsertStatement(new DatabaseObject("Sos", "PspOperacion"));
                            stmt.Columns.Add(new SetColumn("Id", DataType.NVARCHAR, eop.Id));
                            stmt.Columns.Add(new SetColumn("TenantId", DataType.INT, eop.TenantId));
                            stmt.Columns.Add(new SetColumn("CreationTime", DataType.DATETIME, eop.CreationTime));
                            stmt.Columns.Add(new SetColumn("CreatorUserId", DataType.BIGINT, eop.CreatorUserId));
                            stmt.Columns.Add(new SetColumn("EsManual", DataType.TINYINT, 0));
                            stmt.Columns.Add(new SetColumn("Expansion", DataType.INT, eop.Expansion));
                            stmt.Columns.Add(new SetColumn("ExpansionFromId", DataType.NVARCHAR, eop.ExpansionFromId));
                            stmt.Columns.Add(new SetColumn("ExpansionConfig", DataType.NVARCHARMAX, eop.ExpansionConfig));
                            stmt.Columns.Add(new SetColumn("SkipBusinessRules0", DataType.TINYINT, 0));
                            // The database row starts with BusinessRules0 = 0 even though the
                            // in-memory object says true; the caller's update sets the column to 1
                            // after accumulating.
                            stmt.Columns.Add(new SetColumn("BusinessRules0", DataType.TINYINT, 0));
                            stmt.Columns.Add(new SetColumn("BusinessRules1", DataType.TINYINT, 0));
                            stmt.Columns.Add(new SetColumn("OperacionNro", DataType.NVARCHAR, eop.OperacionNro));
                            stmt.Columns.Add(new SetColumn("OperacionTipoId", DataType.BIGINT, eop.OperacionTipoId));
                            stmt.Columns.Add(new SetColumn("FechaOperacion", DataType.DATETIME, eop.FechaOperacion));
                            stmt.Columns.Add(new SetColumn("FechaInformacion", DataType.DATETIME, eop.FechaInformacion));
                            stmt.Columns.Add(new SetColumn("PersonId", DataType.BIGINT, eop.PersonId));
                            // Nullable columns are left out of the INSERT when they have no value,
                            // so the database supplies whatever it does for an omitted column.
                            if(eop.CuentaId.HasValue)
                                stmt.Columns.Add(new SetColumn("CuentaId", DataType.BIGINT, eop.CuentaId));
                            if(eop.ProductoId.HasValue)
                                stmt.Columns.Add(new SetColumn("ProductoId", DataType.BIGINT, eop.ProductoId));
                            if(eop.ModalidadPagoId.HasValue)
                                stmt.Columns.Add(new SetColumn("ModalidadPagoId", DataType.BIGINT, eop.ModalidadPagoId));
                            if(eop.CanalOperacionId.HasValue)
                                stmt.Columns.Add(new SetColumn("CanalOperacionId", DataType.BIGINT, eop.CanalOperacionId));
                            stmt.Columns.Add(new SetColumn("ActividadPersonaId", DataType.BIGINT, eop.ActividadPersonaId));
                            stmt.Columns.Add(new SetColumn("MonedaOperacionId", DataType.BIGINT, eop.MonedaOperacionId));
                            stmt.Columns.Add(new SetColumn("MontoMonedaOperacion", DataType.DECIMAL, eop.MontoMonedaOperacion));
                            stmt.Columns.Add(new SetColumn("MontoMonedaLocal", DataType.DECIMAL, eop.MontoMonedaLocal));
                            if(eop.Coeficiente.HasValue)
                                stmt.Columns.Add(new SetColumn("Coeficiente", DataType.FLOAT, eop.Coeficiente));
                            stmt.Columns.Add(new SetColumn("EmpresaTransaccionId", DataType.INT, eop.EmpresaTransaccionId));
                            if(eop.SucursalTransaccionId.HasValue)
                                stmt.Columns.Add(new SetColumn("SucursalTransaccionId", DataType.INT, eop.SucursalTransaccionId));
                            // String columns are included only when IsPresent holds for the value.
                            if(eop.TarjetaNro.IsPresent())
                                stmt.Columns.Add(new SetColumn("TarjetaNro", DataType.NVARCHAR, eop.TarjetaNro));
                            if(eop.PaisOrigenId.HasValue)
                                stmt.Columns.Add(new SetColumn("PaisOrigenId", DataType.BIGINT, eop.PaisOrigenId));
                            if(eop.PaisDestinoId.HasValue)
                                stmt.Columns.Add(new SetColumn("PaisDestinoId", DataType.BIGINT, eop.PaisDestinoId));
                            if(eop.IdTributariaOrigen.IsPresent())
                                stmt.Columns.Add(new SetColumn("IdTributariaOrigen", DataType.NVARCHAR, eop.IdTributariaOrigen));
                            if(eop.IdTributariaDestino.IsPresent())
                                stmt.Columns.Add(new SetColumn("IdTributariaDestino", DataType.NVARCHAR, eop.IdTributariaDestino));
                            if(eop.CbuOrigen.IsPresent())
                                stmt.Columns.Add(new SetColumn("CbuOrigen", DataType.NVARCHAR, eop.CbuOrigen));
                            if(eop.CbuDestino.IsPresent())
                                stmt.Columns.Add(new SetColumn("CbuDestino", DataType.NVARCHAR, eop.CbuDestino));
                            if(eop.TipoCbuOrigenId.HasValue)
                                stmt.Columns.Add(new SetColumn("TipoCbuOrigenId", DataType.BIGINT, eop.TipoCbuOrigenId));
                            if(eop.TipoCbuDestinoId.HasValue)
                                stmt.Columns.Add(new SetColumn("TipoCbuDestinoId", DataType.BIGINT, eop.TipoCbuDestinoId));

                            //Execute statement (INSERT)
                            ExecuteStatement(dbapi, stmt, $"ProcessAperturation - Expanding operation: {op.Id} into: {eop.Id}, expansion: {eop.Expansion}.");

                            // Control records are only created on the businessRules1 path. They
                            // start with BusinessRules0 = 1 and BusinessRules1 = 0 and point back
                            // to the new row through OperationId and OperationTableName.
                            if(businessRules1)
                            {
                                // The holder's person record supplies the person id and the
                                // company and branch values written below.
                                var person = PeopleExtensions.GetPerson(dbapi, eop.PersonId);
                                //create SosCaptureBusinessRulesProcessControl
                                var stmt2 = new InsertStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                                // The control record gets its own GUID@tenant Id, separate from
                                // the operation's Id.
                                stmt2.Columns.Add(new SetColumn("Id", DataType.NVARCHAR, $"{Guid.NewGuid()}@{TenantId.Value}"));
                                stmt2.Columns.Add(new SetColumn("TenantId", DataType.INT, eop.TenantId));
                                stmt2.Columns.Add(new SetColumn("CreationTime", DataType.DATETIME, eop.CreationTime));
                                stmt2.Columns.Add(new SetColumn("OperationId", DataType.NVARCHAR, eop.Id));
                                stmt2.Columns.Add(new SetColumn("OperationTableName", DataType.NVARCHAR, "PspOperacion"));
                                stmt2.Columns.Add(new SetColumn("BusinessRulesIdentfier", DataType.NVARCHAR, businessRulesIdentifier));
                                stmt2.Columns.Add(new SetColumn("BusinessRules0", DataType.TINYINT, 1));
                                stmt2.Columns.Add(new SetColumn("BusinessRules1", DataType.TINYINT, 0));
                                stmt2.Columns.Add(new SetColumn("PersonId", DataType.BIGINT, person.Id));
                                // The person's company and branch ids are only written when
                                // greater than zero.
                                if(person.EmpresaTransId > 0)
                                    stmt2.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.INT, person.EmpresaTransId));
                                if(person.SucursalTransId > 0)
                                    stmt2.Columns.Add(new SetColumn("SucursalPersonaId", DataType.INT, person.SucursalTransId));
                                stmt2.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.INT, eop.EmpresaTransaccionId));
                                // SucursalTransaccionId is nullable, and null compares as not
                                // greater than zero, so the column is omitted both when it is null
                                // and when it is not positive.
                                if(eop.SucursalTransaccionId > 0)
                                    stmt2.Columns.Add(new SetColumn("SucursalOperacionId", DataType.INT, eop.SucursalTransaccionId));
                                // The execution id passed to the constructor is recorded only when
                                // IsPresent holds for it.
                                if(this.ExecutionId.IsPresent())
                                    stmt2.Columns.Add(new SetColumn("ExecutionId", DataType.NVARCHAR, this.ExecutionId));
                                //Execute statement (INSERT)
                                ExecuteStatement(dbapi, stmt2, $"ProcessAperturation - Inserting business rules process control record for op: {eop.Id}.");
                            }
                        }
                    }
                    // The returned rows are already in the database; the caller still runs
                    // accumulators on each and updates its flags.
                    return newOps;
                }
                // Reached only when no configuration matches the company and none has an empty
                // company, so no rows are expanded.
                return new List<SosPspOperacion>();
            }
            finally
            {
                LogInfo("ProcessAperturation - END");
            }
        }
    }
}
