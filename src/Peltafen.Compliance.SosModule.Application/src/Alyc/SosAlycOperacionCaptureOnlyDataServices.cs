/*
 * Records a captured ALYC operation for a tenant. It resolves the person and the account named in
 * the incoming model, refreshes their activity timestamps, inserts one Sos.AlycOperacion row with
 * its business-rule flags set to false, and inserts one Sos.CaptureBusinessRulesProcessControl row
 * pointing at that operation, all inside a single SQL transaction. Before any of this, a
 * per-instance tenant setting is loaded once to decide whether people are looked up across
 * empresas or within one. A duplicated primary key rolls back the whole attempt and repeats it
 * with fresh Guid ids, up to three attempts. Validation failures, data access errors and
 * unexpected exceptions roll back and propagate immediately.
 */
#nullable disable

namespace Peltafen.Compliance.SosModule.Alyc;

using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Abp.Dependency;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using People;

/// <summary>
/// Its only state is the two flags below. Since they are instance fields and ABP's
/// ITransientDependency gives each resolution its own instance, the tenant setting is read once per
/// instance, by whichever tenant first calls Upsert.
/// </summary>
public class SosAlycOperacionCaptureOnlyDataServices: DataServices, ITransientDependency
{
    /// <summary>
    /// True until the first Upsert reads the tenant setting. It is cleared before the read, so one
    /// instance never loads the setting twice, even if that read throws.
    /// </summary>
    private bool _cacheServiceRequiredData;
    /// <summary>
    /// True means a person is found by identification alone; false means identification plus the
    /// model's PersonEmpresaId. It stays true when the setting cannot be parsed as a boolean.
    /// </summary>
    private bool _spbe;

    public SosAlycOperacionCaptureOnlyDataServices()
        : base()
    {
        // Localized messages passed to L in Upsert are looked up in the Sos source.
        this.LocalizationSourceName = "Sos";
        _spbe = true;
        _cacheServiceRequiredData = true;
    }

    /// <summary>
    /// Reads People.SharePeopleBetweenEmpresas for the given tenant inside its own unit of work,
    /// with the tenant scope switched to that tenant, and stores the parsed result in _spbe.
    /// Example: a stored "false" sets _spbe to false, and a missing value is treated as "true". A
    /// value such as "yes" fails TryParse and leaves _spbe unchanged.
    /// </summary>
    private void CacheServiceRequiredData(int tenantId)
    {
        if (_cacheServiceRequiredData)
        {
            // Because the flag is cleared before the lookup, a lookup that throws is not retried
            // on the next call, and _spbe keeps its previous value.
            _cacheServiceRequiredData = false;
            using (var ut = this.UnitOfWorkManager.Begin())
            {
                using (this.UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    var spbe = this.SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true";
                    if (bool.TryParse(spbe, out var tSpbe))
                    {
                        _spbe = tSpbe;
                    }

                    // Complete is reached only when the read does not throw; otherwise the unit of
                    // work is disposed without being completed.
                    ut.Complete();
                }
            }
        }
    }

    /// <summary>
    /// Checks the model, resolves the tenant setting, then runs up to three transactional attempts.
    /// Each attempt loads the person, stamps the person's modification time, loads and checks the
    /// account, advances its LastActivity, optionally resolves a boleto, inserts the operation,
    /// inserts the control record and commits. data is stored unchanged as BusinessRulesIdentifier,
    /// and executionId is stored only when present. userId must have a value, because CreatorUserId
    /// reads userId.Value.
    /// </summary>
    public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));

        // Runs before CacheServiceRequiredData and before every later tenantId.Value.
        tenantId.EnsureTenantId();
        CacheServiceRequiredData(tenantId.Value);

        // One timestamp is shared by the person update, the account LastActivity and both
        // CreationTime columns, so every row written by one call carries the same instant.
        var ahora = Abp.Timing.Clock.Now.Truncate();
        // Decremented at the top of each pass and tested at the bottom, so the body runs at most
        // three times (3→2, 2→1, 1→0). A duplicate key seen when the counter is 0 is rethrown.
        int intentos = 3; // Max 3 retries.
        try
        {
            string idFisco;
            long tipoIdFisco;
            int dpiEmpresaTrans;
            Person dpi;

            // The connection is opened once and reused by every retry. The finally block below
            // closes it whatever the outcome.
            using (var api = this.GetSqlServerApi(tenantId))
            {
                try
                {
                    // open connection
                    api.OpenConnection();

                    do
                    {
                        intentos--; // Decrement attempt
                        // Each attempt gets a new transaction, and every catch below rolls it back
                        // before deciding whether to retry.
                        api.BeginTransaction();
                        try
                        {
                            // A missing identification becomes an empty string rather than null,
                            // so the lookup and the error messages always receive a non-null
                            // value.
                            idFisco = model.GetValueOrDefault<string>("PersonIdentification") ?? "";
                            tipoIdFisco = model.GetValueOrDefault<long>("PersonIdentificationTypeId");

                            // Shared mode looks the person up across all empresas; otherwise the
                            // person must belong to the model's PersonEmpresaId. In both branches
                            // a null or soft-deleted person fails validation, with messages that
                            // differ only in whether the empresa is included.
                            if (_spbe)
                            {
                                dpi = api.GetPerson(tenantId.Value, idFisco, tipoIdFisco, withNavigationProperties: true);
                                if (dpi == null || dpi.IsDeleted)
                                {
                                    throw new ValidationException(this.L("Operacion.Val.Person.NotFound.0", idFisco, tipoIdFisco));
                                }
                            }
                            else
                            {
                                dpiEmpresaTrans = model.GetValueOrDefault<int>("PersonEmpresaId");
                                dpi = api.GetPerson(tenantId.Value, idFisco, tipoIdFisco, dpiEmpresaTrans, withNavigationProperties: true);
                                if (dpi == null || dpi.IsDeleted)
                                {
                                    throw new ValidationException(this.L("Operacion.Val.Person.NotFound.1", idFisco, tipoIdFisco, dpiEmpresaTrans));
                                }
                            }

                            {// Update person.LastModificationTime
                                // Runs inside the transaction, so it is undone if any later step
                                // of the attempt fails.
                                api.SetPersonSystemLastModificationTime(dpi.Id, ahora);
                            }

                            string nroCta;
                            long tipoIdCta;
                            int dpiEmpresaCta;

                            // The account is keyed by number, type, empresa and tenant. A missing
                            // number becomes an empty string, while a missing type or empresa
                            // falls back to GetValueOrDefault's default.
                            nroCta = model.GetValueOrDefault<string>("CuentaNumero") ?? "";
                            tipoIdCta = model.GetValueOrDefault<long>("CuentaTipoId");
                            dpiEmpresaCta = model.GetValueOrDefault<int>("CuentaEmpresaId");

                            long idCta = 0L, idBol = 0L;
                            DateTime? lastActivity;
                            using (var cmd = api.CreateCommand(System.Data.CommandType.Text))
                            {
                                cmd.CommandText =
                                "SELECT [Id], [IsDeleted], [LastActivity] FROM [Sos].[Cuenta]\r\n" +
                                "                                                   WHERE [NumeroCuenta] = @p_NumeroCuenta\r\n" +
                                "                                                     AND [TipoCuentaId] = @p_TipoCuentaId\r\n" +
                                "                                                     AND [EmpresaId] = @p_EmpresaId\r\n" +
                                "                                                     AND [TenantId] = @p_TenantId";
                                // The parameter size is set to the length of the actual value.
                                cmd.Parameters.Add(new SqlParameter("@p_NumeroCuenta", System.Data.SqlDbType.NVarChar) { Value = nroCta, Size = nroCta.Length });
                                cmd.Parameters.Add(new SqlParameter("@p_TipoCuentaId", System.Data.SqlDbType.BigInt) { Value = tipoIdCta });
                                cmd.Parameters.Add(new SqlParameter("@p_EmpresaId", System.Data.SqlDbType.Int) { Value = dpiEmpresaCta });
                                cmd.Parameters.Add(new SqlParameter("@p_TenantId", System.Data.SqlDbType.Int) { Value = tenantId.Value });
                                using (var rdr = api.ExecuteReader(cmd))
                                {
                                    // Only the first matching row is read. A row marked deleted is
                                    // reported with the same NotFound message as no row at all, so
                                    // the caller cannot tell the two cases apart.
                                    if (rdr.Read())
                                    {
                                        idCta = rdr.GetInt64(0); // Pk value

                                        if (rdr.GetBoolean(1)) // IsDeleted, must be false
                                        {
                                            throw new ValidationException(this.L("Operacion.Val.Cuenta.NotFound", nroCta, tipoIdCta, dpiEmpresaCta));
                                        }

                                        // A NULL LastActivity maps to null, which the update below
                                        // treats as always older than ahora.
                                        lastActivity = rdr.IsDBNull(2) ? null : rdr.GetDateTime(2); // LastActivity
                                    }
                                    else
                                    {
                                        throw new ValidationException(this.L("Operacion.Val.Cuenta.NotFound", nroCta, tipoIdCta, dpiEmpresaCta));
                                    }
                                }
                            }

                            {// Update account.LastActivity
                                // LastActivity only moves forward. With a stored 10:05 and ahora
                                // at 10:00, nothing is written; with 09:50 or NULL, it becomes
                                // 10:00.
                                if (!lastActivity.HasValue || lastActivity < ahora)
                                {
                                    var st = new UpdateStatement(new DatabaseObject("Sos", "Cuenta"));
                                    st.Columns.Add(new SetColumn("LastActivity", DataType.DateTime, ahora));
                                    // Targets the single account row by the primary key read
                                    // above.
                                    st.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equal, idCta, match: true)));

                                    using (var cmdUpd = api.UpdateCmdBuilder.BuildCommand(st))
                                    {
                                        this.Logger.WriteCommand(cmdUpd, "Updating cuenta last activity...");
                                        api.ExecuteNonQuery(cmdUpd);
                                    }
                                }
                            }

                            // The boleto lookup is optional. When the column is absent, or no row
                            // matches the code for this tenant, idBol stays 0 and BoletoId is left
                            // out of the insert.
                            if (model.HasColumn("CodigoBoleto"))
                            {
                                string codigoBoleto = model.GetValueOrDefault<string>("CodigoBoleto") ?? "";
                                using (var cmd = api.CreateCommand(System.Data.CommandType.Text))
                                {
                                    cmd.CommandText =
                                    "SELECT [Id], [IsDeleted] FROM [Sos].[AlycBoleto]\r\n" +
                                    "                                                   WHERE [CodigoBoleto] = @p_CodigoBoleto\r\n" +
                                    "                                                     AND [TenantId] = @p_TenantId";
                                    cmd.Parameters.Add(new SqlParameter("@p_CodigoBoleto", System.Data.SqlDbType.NVarChar) { Value = codigoBoleto, Size = codigoBoleto.Length });
                                    cmd.Parameters.Add(new SqlParameter("@p_TenantId", System.Data.SqlDbType.Int) { Value = tenantId.Value });
                                    using (var rdr = api.ExecuteReader(cmd))
                                    {
                                        if (rdr.Read())
                                        {
                                            idBol = rdr.GetInt64(0); // idBoleto
                                        }
                                    }
                                }
                            }

                            // The operation id is a new Guid suffixed with the tenant, for example
                            // "<guid>@7" for tenant 7. A fresh value on each attempt is what lets
                            // a retry after a duplicate key succeed.
                            var id = $"{Guid.NewGuid()}@{tenantId}";
                            var insert = new InsertStatement(new DatabaseObject("Sos", "AlycOperacion"));
                            insert.Columns.Add(new SetColumn("Id", DataType.String, id));
                            insert.Columns.Add(new SetColumn("TenantId", DataType.Int32, tenantId.Value));
                            insert.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, ahora));
                            insert.Columns.Add(new SetColumn("CreatorUserId", DataType.Int64, userId.Value));
                            // Manual, expansion and business-rule columns are all written as zero
                            // or false for a captured operation.
                            insert.Columns.Add(new SetColumn("EsManual", DataType.Boolean, 0));
                            insert.Columns.Add(new SetColumn("Expansion", DataType.Int32, 0));
                            insert.Columns.Add(new SetColumn("SkipBusinessRules0", DataType.Boolean, 0));
                            insert.Columns.Add(new SetColumn("BusinessRules0", DataType.Boolean, 0));
                            insert.Columns.Add(new SetColumn("BusinessRules1", DataType.Boolean, 0));
                            // Columns read through the indexer are always written. Those wrapped
                            // in HasColumn below are added only when the model carries them;
                            // otherwise the column is omitted from the INSERT and gets whatever
                            // the table supplies.
                            insert.Columns.Add(new SetColumn("OperacionNro", DataType.String, model["OperacionNro"]));
                            insert.Columns.Add(new SetColumn("OperacionTipoId", DataType.Int64, model["OperacionTipoId"]));
                            insert.Columns.Add(new SetColumn("FechaOperacion", DataType.DateTime, model["FechaOperacion"]));
                            insert.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTime, model["FechaInformacion"]));
                            insert.Columns.Add(new SetColumn("FechaConcertacion", DataType.DateTime, model["FechaConcertacion"]));
                            insert.Columns.Add(new SetColumn("FechaLiquidacion", DataType.DateTime, model["FechaLiquidacion"]));
                            if (idBol > 0L)
                            {
                                insert.Columns.Add(new SetColumn("BoletoId", DataType.Int64, idBol));    
                            }
                            insert.Columns.Add(new SetColumn("PersonId", DataType.Int64, dpi.Id));
                            insert.Columns.Add(new SetColumn("CuentaId", DataType.Int64, idCta));
                            if (model.HasColumn("ProductoId"))
                            {
                                insert.Columns.Add(new SetColumn("ProductoId", DataType.Int64, model["ProductoId"]));
                            }
                            if (model.HasColumn("OrigenFondosId"))
                            {
                                insert.Columns.Add(new SetColumn("OrigenFondosId", DataType.Int64, model["OrigenFondosId"]));
                            }
                            if (model.HasColumn("ModalidadPagoId"))
                            {
                                insert.Columns.Add(new SetColumn("ModalidadPagoId", DataType.Int64, model["ModalidadPagoId"]));
                            }
                            if (model.HasColumn("OficialCuentaUserId"))
                            {
                                insert.Columns.Add(new SetColumn("OficialCuentaUserId", DataType.Int64, model["OficialCuentaUserId"]));
                            }
                            insert.Columns.Add(new SetColumn("MonedaOperacionId", DataType.Int64, model["MonedaOperacionId"]));
                            insert.Columns.Add(new SetColumn("MontoMonedaOperacion", DataType.Decimal, model["MontoMonedaOperacion"]));
                            insert.Columns.Add(new SetColumn("MontoMonedaLocal", DataType.Decimal, model["MontoMonedaLocal"]));
                            // Coeficiente is the only inserted column read through
                            // GetValueOrDefault, so when it is missing it falls back to that
                            // default instead of going through the indexer.
                            insert.Columns.Add(new SetColumn("Coeficiente", DataType.Double, model.GetValueOrDefault<double>("Coeficiente")));
                            insert.Columns.Add(new SetColumn("EmpresaTransaccionId", DataType.Int32, model["EmpresaTransaccionId"]));
                            if (model.HasColumn("SucursalTransaccionId"))
                            {
                                insert.Columns.Add(new SetColumn("SucursalTransaccionId", DataType.Int32, model["SucursalTransaccionId"]));
                            }
                            if (model.HasColumn("PaisTransaccionId"))
                            {
                                insert.Columns.Add(new SetColumn("PaisTransaccionId", DataType.Int64, model["PaisTransaccionId"]));
                            }
                            if (model.HasColumn("CodigoSwift"))
                            {
                                insert.Columns.Add(new SetColumn("CodigoSwift", DataType.String, model["CodigoSwift"]));
                            }
                            if (model.HasColumn("BancoCorresponsal"))
                            {
                                insert.Columns.Add(new SetColumn("BancoCorresponsal", DataType.String, model["BancoCorresponsal"]));
                            }
                            if (model.HasColumn("BancoGirado"))
                            {
                                insert.Columns.Add(new SetColumn("BancoGirado", DataType.String, model["BancoGirado"]));
                            }
                            if (model.HasColumn("Cotizacion"))
                            {
                                insert.Columns.Add(new SetColumn("Cotizacion", DataType.String, model["Cotizacion"]));
                            }
                            if (model.HasColumn("BeneficiarioIdentification"))
                            {
                                insert.Columns.Add(new SetColumn("BeneficiarioIdentification", DataType.String, model["BeneficiarioIdentification"]));
                            }
                            if (model.HasColumn("BeneficiarioIdentificationTypeId"))
                            {
                                insert.Columns.Add(new SetColumn("BeneficiarioIdentificationTypeId", DataType.Int64, model["BeneficiarioIdentificationTypeId"]));
                            }

                            // The operation row is written first. The control record below
                            // references it by id within the same transaction.
                            using (var cmdInsO = api.InsertCmdBuilder.BuildCommand(insert))
                            {
                                this.Logger.WriteCommand(cmdInsO, "Inserting operación ALYC...");
                                api.ExecuteNonQuery(cmdInsO);
                            }

                            // Reuses the variable for a second statement: a control record with
                            // its own fresh id, whose OperationId and OperationTableName point at
                            // the row just inserted.
                            insert = new InsertStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                            insert.Columns.Add(new SetColumn("Id", DataType.String, $"{Guid.NewGuid()}@{tenantId}"));
                            insert.Columns.Add(new SetColumn("TenantId", DataType.Int32, tenantId.Value));
                            insert.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, ahora));
                            insert.Columns.Add(new SetColumn("OperationId", DataType.String, id));
                            insert.Columns.Add(new SetColumn("OperationTableName", DataType.String, "AlycOperacion"));
                            insert.Columns.Add(new SetColumn("BusinessRulesIdentifier", DataType.String, data));
                            insert.Columns.Add(new SetColumn("BusinessRules0", DataType.Boolean, 0));
                            insert.Columns.Add(new SetColumn("BusinessRules1", DataType.Boolean, 0));
                            insert.Columns.Add(new SetColumn("PersonId", DataType.Int64, dpi.Id));
                            // The person's empresa and sucursal are written only when positive; a
                            // zero or negative value leaves the column out.
                            if (dpi.EmpresaTransId > 0)
                            {
                                insert.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Int32, dpi.EmpresaTransId));
                            }
                            if (dpi.SucursalTransId > 0)
                            {
                                insert.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Int32, dpi.SucursalTransId));
                            }
                            // The operation's empresa and sucursal come from the model and mirror
                            // EmpresaTransaccionId and SucursalTransaccionId of the operation row.
                            insert.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Int32, model["EmpresaTransaccionId"]));
                            if (model.HasColumn("SucursalTransaccionId"))
                            {
                                insert.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Int32, model["SucursalTransaccionId"]));
                            }
                            if (executionId.IsPresent())
                            {
                                insert.Columns.Add(new SetColumn("ExecutionId", DataType.String, executionId));
                            }
                            using (var cmdInsBr = api.InsertCmdBuilder.BuildCommand(insert))
                            {
                                this.Logger.WriteCommand(cmdInsBr, "Inserting business rules process control record...");
                                api.ExecuteNonQuery(cmdInsBr);
                            }

                            // Commit followed by break ends the loop after the first successful
                            // attempt.
                            api.CommitTransaction();
                            break;
                        }
                        catch (ValidationException)
                        {
                            // Business validations
                            api.RollbackTransaction();
                            // Validation failures would repeat identically, so they propagate
                            // without a retry.
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException ex)
                        {
                            // Duplicated key
                            api.RollbackTransaction();
                            // On the last attempt the duplicate is logged and rethrown. Otherwise
                            // the loop starts over, and the next attempt builds new Guid ids.
                            if (intentos == 0)
                            {
                                // exceso de reintentos: finalizar con un error: too many attempts to retrieve operation.
                                this.Logger.Error($"Fallo en {this.GetType().FullName}.{nameof(Upsert)}", ex);
                                throw;
                            }
                            else
                            {
                                // Attempts left, continue with a new one.
                                this.Logger.Warn($"Duplicated primary key detected re-trying upsert operation.");
                            }
                        }
                        catch (DataAccessException ex)
                        {
                            // SQL failures
                            api.RollbackTransaction();
                            this.Logger.Error($"Fallo en {this.GetType().FullName}.{nameof(Upsert)}", ex);
                            throw; // Trying again will be useless.
                        }
                        catch (Exception ex)
                        {
                            // Unexpected
                            api.RollbackTransaction();
                            this.Logger.Error($"Fallo en {this.GetType().FullName}.{nameof(Upsert)}", ex);
                            throw; // Trying again will be useless.
                        }
                    }
                    while (intentos > 0);
                }
                finally
                {
                    // Runs after success and after every rethrow, so the connection never outlives
                    // the call.
                    api.CloseConnection();
                }
            }
        }
        catch (NotSupportedException ex)
        {
            // A NotSupportedException from anywhere in the body reaches the caller as a
            // ValidationException with the same message. This includes one rethrown by the inner
            // catch-all after rollback.
            throw new ValidationException(ex.Message);
        }
    }
}
