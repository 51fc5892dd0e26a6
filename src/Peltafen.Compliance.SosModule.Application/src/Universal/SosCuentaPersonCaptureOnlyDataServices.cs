/*
 * Links an existing person to an existing account for one tenant, by inserting or updating a row
 * in Sos.CuentaPerson. Upsert first reads the tenant's People.SharePeopleBetweenEmpresas setting
 * through CacheServiceRequiredData, at most once per instance. It then finds the person, either
 * across all companies or within PersonEmpresaId. Next it finds the account by number, type,
 * company and tenant, and looks for an existing link row. All lookups and writes share one
 * connection, which Upsert opens and closes. A duplicate primary key repeats the whole sequence,
 * up to three passes in all.
 */
using System;
using System.Collections.Generic;
using Abp;
using Abp.Domain.Entities;
using Abp.Dependency;
using Abp.Domain.Uow;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Localization;
using Peltafen.Compliance.People;
using Abp.MultiTenancy;
using Abp.Timing;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Universal
{
    /// <summary>
    /// Registered as transient, so the cached setting flags last only as long as one resolved
    /// instance.
    /// </summary>
    [MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    public class SosCuentaPersonCaptureOnlyDataServices : Peltafen.Compliance.Data.DataServices, ITransientDependency
    {
        /// <summary>
        /// True until the setting has been read once. Cleared by CacheServiceRequiredData so later
        /// calls skip the read.
        /// </summary>
        private bool _cacheServiceRequiredData;
        /// <summary>
        /// Holds the share-people setting and picks the person lookup in Upsert. It starts as true,
        /// so that value stays in force if the setting text cannot be parsed.
        /// </summary>
        private bool _spbe;

        public SosCuentaPersonCaptureOnlyDataServices()
        {
            // Source that L(...) uses for the validation messages thrown by Upsert.
            LocalizationSourceName = "Sos";
            _spbe = true; _cacheServiceRequiredData = true;
        }

        /// <summary>
        /// The flag is cleared before the read, so an exception thrown during the read is not
        /// retried on later calls, and _spbe keeps its default of true.
        /// </summary>
        private void CacheServiceRequiredData(int tenantId)
        {
            if (!_cacheServiceRequiredData) return;
            _cacheServiceRequiredData = false;
            // A separate unit of work, with the tenant set, so that the setting is resolved for
            // tenantId rather than for the ambient tenant.
            using (var uow = UnitOfWorkManager.Begin())
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                bool v;
                // A missing setting counts as "true". Text that does not parse as a boolean leaves
                // _spbe as it was.
                if (Boolean.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out v))
                {
                    _spbe = v;
                }
                uow.Complete();
            }
        }

        /// <summary>
        /// Besides the checks below, userId must have a value whenever a row is written:
        /// userId!.Value on a null nullable throws InvalidOperationException.
        /// </summary>
        public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            ThrowHelper.EnsureTenantId(tenantId);
            CacheServiceRequiredData(tenantId.Value);

            // Taken once before the loop, so every retry writes the same creation or modification
            // time.
            var now = Abp.Timing.Clock.Now.Truncate();
            // retry is decremented at the start of each pass. Trace: passes run with retry 2, 1
            // and 0, so a third duplicate key is logged and rethrown. personId holds the
            // identification type id read from the model, not a person key.
            var retry = 3; long personId; string identification;
            try
            {
                var sqlApi = GetSqlServerApi(tenantId);
                try
                {
                    // Opened once. Every query, insert and update in every pass runs on this
                    // connection until the finally block closes it.
                    sqlApi.OpenConnection();
                    // Each pass redoes all lookups. After a duplicate key, the next pass finds the
                    // link row if it now exists and takes the update branch. ValidationException
                    // is rethrown untouched. DataAccessException and any other exception are
                    // logged and rethrown without retrying.
                    do
                    {
                        retry--;
                        try
                        {
                            // **** persona ****
                            identification = model.GetValueOrDefault<string?>("Identification") ?? string.Empty;
                            // A missing identification becomes an empty string rather than null,
                            // so the lookup and messages always get a string.
                            personId = model.GetValueOrDefault<long>("IdentificationTypeId");

                            Person person;
                            // When people are shared, the person is matched without a company.
                            // Otherwise it is matched within the company given by PersonEmpresaId.
                            if (_spbe)
                            {
                                person = sqlApi.GetPerson(tenantId.Value, identification, personId, null, true);
                                if (person == null)
                                {
                                    // The message arguments match the lookup: the identification
                                    // and the type id.
                                    throw new ValidationException(L("Operacion.Val.Person.NotFound.0", identification, personId));
                                }
                            }
                            else
                            {
                                int personEmpresaId = model.GetValueOrDefault<int>("PersonEmpresaId");
                                // The company-scoped variant adds personEmpresaId to both the
                                // lookup and the not-found message.
                                person = sqlApi.GetPerson(tenantId.Value, identification, personId, personEmpresaId, true);
                                if (person == null)
                                {
                                    throw new ValidationException(L("Operacion.Val.Person.NotFound.1", identification, personId, personEmpresaId));
                                }
                            }

                            // **** cuenta ****
                            var numeroCuenta = model.GetValueOrDefault<string?>("NumeroCuenta") ?? string.Empty;
                            // These three values together with the tenant identify the account.
                            // Only the first matching row is read.
                            var tipoCuentaId = model.GetValueOrDefault<long>("TipoCuentaId");
                            var empresaId = model.GetValueOrDefault<int>("EmpresaId");

                            long cuentaId = 0; bool cuentaIsDeleted = false;
                            using (var cmdCuenta = sqlApi.CreateCommand(System.Data.CommandType.Text, -1))
                            {
                                // Soft-deleted rows are selected on purpose, so that a deleted
                                // account can be told apart from a missing one.
                                cmdCuenta.CommandText = @"SELECT [Id], [IsDeleted] FROM [Sos].[Cuenta]
                                                   WHERE [NumeroCuenta] = @p_NumeroCuenta
                                                     AND [TipoCuentaId] = @p_TipoCuentaId
                                                     AND [EmpresaId] = @p_EmpresaId
                                                     AND [TenantId] = @p_TenantId";
                                // The parameter size equals the string length, and numeroCuenta
                                // was coalesced to an empty string, so it is never null here.
                                cmdCuenta.Parameters.Add(new SqlParameter("@p_NumeroCuenta", System.Data.SqlDbType.NVarChar) { Value = numeroCuenta, Size = numeroCuenta.Length });
                                cmdCuenta.Parameters.Add(new SqlParameter("@p_TipoCuentaId", System.Data.SqlDbType.BigInt) { Value = tipoCuentaId });
                                cmdCuenta.Parameters.Add(new SqlParameter("@p_EmpresaId", System.Data.SqlDbType.Int) { Value = empresaId });
                                cmdCuenta.Parameters.Add(new SqlParameter("@p_TenantId", System.Data.SqlDbType.Int) { Value = tenantId.Value });
                                using (var drCuenta = sqlApi.ExecuteReader(cmdCuenta))
                                {
                                    if (drCuenta.Read())
                                    {
                                        cuentaId = drCuenta.GetInt64(0);
                                        cuentaIsDeleted = drCuenta.GetBoolean(1);
                                        // A deleted account gives the same NotFound message as a
                                        // missing one. The caller cannot tell the two apart.
                                        if (cuentaIsDeleted)
                                        {
                                            throw new ValidationException(L("Operacion.Val.Cuenta.NotFound", numeroCuenta, tipoCuentaId, empresaId));
                                        }
                                    }
                                    else
                                    {
                                        throw new ValidationException(L("Operacion.Val.Cuenta.NotFound", numeroCuenta, tipoCuentaId, empresaId));
                                    }
                                }
                            }

                            // **** cuenta person ****
                            long cuentaPersonId = 0; bool cuentaPersonIsDeleted = false;
                            // Unlike the account lookup, a missing link row is not an error.
                            // cuentaPersonId then stays 0 and selects the insert branch below.
                            using (var cmdCuentaPerson = sqlApi.CreateCommand(System.Data.CommandType.Text, -1))
                            {
                                cmdCuentaPerson.CommandText = @"SELECT [Id], [IsDeleted] FROM [Sos].[CuentaPerson]
                                                   WHERE [CuentaId] = @p_CuentaId
                                                     AND [PersonId] = @p_PersonId
                                                     AND [TenantId] = @p_TenantId";
                                cmdCuentaPerson.Parameters.Add(new SqlParameter("@p_CuentaId", System.Data.SqlDbType.BigInt) { Value = cuentaId });
                                // person.Id is the resolved person's key, not the identification
                                // type id held in personId.
                                cmdCuentaPerson.Parameters.Add(new SqlParameter("@p_PersonId", System.Data.SqlDbType.BigInt) { Value = person.Id });
                                cmdCuentaPerson.Parameters.Add(new SqlParameter("@p_TenantId", System.Data.SqlDbType.Int) { Value = tenantId.Value });
                                using (var drCuentaPerson = sqlApi.ExecuteReader(cmdCuentaPerson))
                                {
                                    if (drCuentaPerson.Read())
                                    {
                                        cuentaPersonId = drCuentaPerson.GetInt64(0);
                                        cuentaPersonIsDeleted = drCuentaPerson.GetBoolean(1);
                                    }
                                }
                            }

                            // A zero id is taken to mean that no link row exists, whether deleted
                            // or not.
                            if (cuentaPersonId == 0)
                            {
                                var insertCuentaPerson = new InsertStatement(new DatabaseObject("Sos", "CuentaPerson"));
                                insertCuentaPerson.Columns.Add(new SetColumn("CuentaId", DataType.Long, cuentaId));
                                insertCuentaPerson.Columns.Add(new SetColumn("PersonId", DataType.Long, person.Id));
                                // TipoRelacionId is required and read through the indexer.
                                // TipoFirmanteId and FechaAltaRelacion are written only when the
                                // model has those columns, otherwise they are left to the
                                // database.
                                insertCuentaPerson.Columns.Add(new SetColumn("TipoRelacionId", DataType.Long, model["TipoRelacionId"]!));
                                if (model.HasColumn("TipoFirmanteId")) insertCuentaPerson.Columns.Add(new SetColumn("TipoFirmanteId", DataType.Long, model["TipoFirmanteId"]!));
                                if (model.HasColumn("FechaAltaRelacion")) insertCuentaPerson.Columns.Add(new SetColumn("FechaAltaRelacion", DataType.DateTime, model["FechaAltaRelacion"]!));
                                insertCuentaPerson.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId.Value));
                                // A new link is always created live, with creation audit columns
                                // and no modification columns.
                                insertCuentaPerson.Columns.Add(new SetColumn("IsDeleted", DataType.Bool, false));
                                insertCuentaPerson.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, now));
                                insertCuentaPerson.Columns.Add(new SetColumn("CreatorUserId", DataType.Long, userId!.Value));

                                using (var cmd = sqlApi.InsertCmdBuilder.BuildCommand(insertCuentaPerson))
                                {
                                    Logger.WriteCommand(cmd, "Inserting cuenta/person...");
                                    // A DuplicatedPrimaryKeyException raised here is caught by the
                                    // retry handler, which starts another pass.
                                    sqlApi.ExecuteNonQuery(cmd);
                                }
                            }
                            else
                            {
                                // update (just relation)
                                if (!cuentaPersonIsDeleted)
                                {
                                    // Reached only for a live row. A soft-deleted link row is
                                    // neither restored nor changed, yet Upsert still returns
                                    // normally.
                                    var updateCuentaPerson = new UpdateStatement(new DatabaseObject("Sos", "CuentaPerson"));
                                    updateCuentaPerson.Columns.Add(new SetColumn("TipoRelacionId", DataType.Long, model["TipoRelacionId"]!));
                                    if (model.HasColumn("TipoFirmanteId")) updateCuentaPerson.Columns.Add(new SetColumn("TipoFirmanteId", DataType.Long, model["TipoFirmanteId"]!));
                                    if (model.HasColumn("FechaAltaRelacion")) updateCuentaPerson.Columns.Add(new SetColumn("FechaAltaRelacion", DataType.DateTime, model["FechaAltaRelacion"]!));
                                    updateCuentaPerson.Columns.Add(new SetColumn("LastModificationTime", DataType.DateTime, now));
                                    updateCuentaPerson.Columns.Add(new SetColumn("LastModifierUserId", DataType.Long, userId!.Value));
                                    // The update targets the single row found above, by its Id
                                    // alone.
                                    updateCuentaPerson.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.Long), ComparisonOperator.Eq, cuentaPersonId)));

                                    using (var cmd = sqlApi.UpdateCmdBuilder.BuildCommand(updateCuentaPerson))
                                    {
                                        Logger.WriteCommand(cmd, "Updating cuenta/person...");
                                        sqlApi.ExecuteNonQuery(cmd);
                                    }
                                }
                            }
                            // Leaves the loop after one successful pass. Without it, the loop
                            // would write again up to the retry count.
                            break;
                        }
                        catch (ValidationException) { throw; }
                        catch (DuplicatedPrimaryKeyException ex) { if (retry == 0) { var msg = "Fallo en " + GetType().FullName + ".Upsert"; Logger.Error(msg, ex); throw; } else Logger.Warn("Duplicated primary key detected re-trying upsert operation."); }
                        catch (DataAccessException ex) { var msg = "Fallo en " + GetType().FullName + ".Upsert"; Logger.Error(msg, ex); throw; }
                        catch (Exception ex) { var msg = "Fallo en " + GetType().FullName + ".Upsert"; Logger.Error(msg, ex); throw; }
                    } while (retry > 0);
                }
                finally
                {
                    // Runs whether the pass succeeded or threw, so the connection is released even
                    // after validation or retry failures.
                    sqlApi.CloseConnection();
                }
            }
            catch (NotSupportedException ex)
            {
                // Only NotSupportedException is converted, keeping its message.
                // ValidationException raised inside the loop passes through this catch untouched.
                throw new ValidationException(ex.Message);
            }
        }

    }

}
