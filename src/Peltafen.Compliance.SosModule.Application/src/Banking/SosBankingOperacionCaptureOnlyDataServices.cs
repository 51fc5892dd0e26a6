/*
 * Records one captured banking operation for a tenant inside a single SQL transaction. It finds
 * the person by identification, either across all empresas or within one, depending on a tenant
 * setting that is read once per instance. It stamps the person's modification time and, when a
 * cuenta number is given, checks the cuenta and moves its LastActivity forward. It then inserts
 * the BankingOperacion row and a CaptureBusinessRulesProcessControl row that points to it.
 * CacheServiceRequiredData runs first so that _spbe is settled before the person lookup. A
 * duplicated primary key rolls back and retries, up to three attempts in total; every other
 * failure rolls back and is rethrown.
 */
using Abp.Domain.Uow;
using Abp.Timing;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;
using Abp.MultiTenancy;
using Abp.Dependency;

namespace Peltafen.Compliance.SosModule.Banking
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosBankingOperacionCaptureOnlyDataServices : DataServices, ITransientDependency
    {
        /// <summary>
        /// Starts true and is cleared by the first CacheServiceRequiredData call, so the setting is
        /// loaded once per instance; later Upsert calls reuse the cached _spbe even when they pass
        /// a different tenantId.
        /// </summary>
        private bool _cacheServiceRequiredData;
        /// <summary>
        /// When true, a person is looked up by identification and type alone; when false, the
        /// lookup also filters by the model's PersonEmpresaId; it stays true if the setting cannot
        /// be parsed.
        /// </summary>
        private bool _spbe;

        //-----------------------------------------------------------

        public SosBankingOperacionCaptureOnlyDataServices()
        {
            // Messages built with L(...) below, such as the validation texts, are resolved from
            // the "Sos" localization source.
            LocalizationSourceName = "Sos";
            _spbe = true;            
            _cacheServiceRequiredData = true;
        }

        //-----------------------------------------------------------

        private void CacheServiceRequiredData(int tenantId)
        {
            // The flag is cleared before the settings are read, so if the read throws it is not
            // tried again and _spbe keeps its default of true.
            if (_cacheServiceRequiredData)
            {
                _cacheServiceRequiredData = false;

                // A unit of work is opened and switched to the tenant so that SettingManager reads
                // that tenant's value; nothing is written here.
                using (var uow = UnitOfWorkManager.Begin())
                {
                    // NOTE: Request anything that requires to be run within a tenant context here...
                    using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                    {
                        bool spbe = true;
                        // A missing setting counts as "true". bool.TryParse ignores case, so
                        // "False" sets _spbe to false, while a value such as "yes" fails to parse
                        // and leaves _spbe unchanged.
                        var _spbe_setting = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true"; 
                        if (bool.TryParse(_spbe_setting, out spbe))
                        {
                            this._spbe = spbe;
                        }   

                        uow.Complete();
                    } 
                }
            }
        }

        //-----------------------------------------------------------

        public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            // model is checked before anything else, because every column value below is read from
            // it.
            if (model == null)
                throw new ArgumentNullException("model"); 

            // Everything below reads tenantId.Value directly and relies on this check having
            // passed.
            ThrowHelper.EnsureTenantId(tenantId); 

            this.CacheServiceRequiredData(tenantId.Value);

            // This timestamp is taken once before the retry loop. The person's modification time,
            // the cuenta's LastActivity and both CreationTime columns share it, and it stays the
            // same on every retry.
            var now = Clock.Now.Truncate();
            // persist counts the attempts left and is decremented at the top of each pass, so the
            // passes run with 2, 1 and 0. A duplicate key on the pass where it is 0 is rethrown,
            // which allows at most three attempts.
            var persist = 3;
            int empresaId;
            long personIdentificationTypeId;
            string personIdentification;
            string cuentaNumero;
            long cuentaTipoId;
            int cuentaEmpresaId;
            DateTime? cuentaLastActivity;
            string insertId;
            // Zero means no cuenta was resolved; that decides whether the CuentaId column is
            // written at all.
            long cuentaId = 0;
            Person person;

            try
            {
                // The API is created outside the inner try, so a failure here never reaches
                // CloseConnection.
                var sqlServerApi = this.GetSqlServerApi(tenantId);

                try
                {
                    // One connection serves every attempt; each pass of the loop opens and ends
                    // its own transaction on it.
                    sqlServerApi.OpenConnection();

                    do
                    {
                        persist--;

                        sqlServerApi.BeginTransaction();

                        try
                        {
                            // A null identification becomes an empty string, so the lookup still
                            // runs and reports not-found through the validation path.
                            personIdentification = model.GetValueOrDefault<string>("PersonIdentification") ?? String.Empty;
                            personIdentificationTypeId = model.GetValueOrDefault<long>("PersonIdentificationTypeId");

                            if (this._spbe)
                            {
                                // A deleted person is treated the same as a missing one, and the
                                // ValidationException ends the call without a retry.
                                person = sqlServerApi.GetPerson(tenantId.Value, personIdentification, personIdentificationTypeId, useInBuffer: true);
                                if (person == null || person.IsDeleted)
                                {
                                    throw new ValidationException(this.L("Operacion.Val.Person.NotFound.0", personIdentification, personIdentificationTypeId));
                                }
                            }
                            else
                            {
                                // In per-empresa mode the model's PersonEmpresaId is passed as the
                                // extra lookup key and appears in the not-found message.
                                empresaId = model.GetValueOrDefault<int>("PersonEmpresaId");
                                person = sqlServerApi.GetPerson(tenantId.Value, personIdentification, personIdentificationTypeId, empresaId, useInBuffer: true);
                                if (person == null || person.IsDeleted)
                                {
                                    throw new ValidationException(this.L("Operacion.Val.Person.NotFound.1", personIdentification, personIdentificationTypeId, empresaId));
                                }
                            }

                            // This runs inside the transaction, so a later failure or a retry
                            // rolls the timestamp back.
                            sqlServerApi.SetPersonSystemLastModificationTime(person.Id, now);                                                      

                            // The cuenta is handled only when CuentaNumero is non-blank; otherwise
                            // cuentaId stays 0 and the operation is stored without a cuenta.
                            if (!String.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("CuentaNumero")))
                            {
                                cuentaNumero = model.GetValueOrDefault<string>("CuentaNumero");
                                cuentaTipoId = model.GetValueOrDefault<long>("CuentaTipoId");
                                cuentaEmpresaId = model.GetValueOrDefault<int>("CuentaEmpresaId");

                                using (var cmd = sqlServerApi.CreateCommand(CommandType.Text))
                                {
                                    cmd.CommandText = @"SELECT [Id], [IsDeleted], [LastActivity] FROM [Sos].[Cuenta]
                                                   WHERE [NumeroCuenta] = @p_NumeroCuenta
                                                     AND [TipoCuentaId] = @p_TipoCuentaId
                                                     AND [EmpresaId] = @p_EmpresaId
                                                     AND [TenantId] = @p_TenantId";

                                    // The parameter size is set to the exact length of the value.
                                    cmd.Parameters.Add(new SqlParameter("@p_NumeroCuenta", SqlDbType.NVarChar) { Value = cuentaNumero, Size = cuentaNumero.Length });
                                    cmd.Parameters.Add(new SqlParameter("@p_TipoCuentaId", SqlDbType.BigInt) { Value = cuentaTipoId });
                                    cmd.Parameters.Add(new SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = cuentaEmpresaId });
                                    cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });

                                    using (var reader = sqlServerApi.ExecuteReader(cmd))
                                    {
                                        // Only the first matching row is read; a missing row and a
                                        // soft-deleted row both raise the same Cuenta NotFound
                                        // validation error.
                                        if (reader.Read())
                                        {
                                            cuentaId = reader.GetInt64(0);

                                            if (reader.GetBoolean(1))
                                            {
                                                throw new ValidationException(this.L("Operacion.Val.Cuenta.NotFound", cuentaNumero, cuentaTipoId, cuentaEmpresaId));
                                            }

                                            // A NULL LastActivity becomes null, which the check
                                            // below treats as always needing an update.
                                            cuentaLastActivity = reader.IsDBNull(2) ? default(DateTime?) : reader.GetDateTime(2);
                                        }
                                        else
                                        {
                                            throw new ValidationException(this.L("Operacion.Val.Cuenta.NotFound", cuentaNumero, cuentaTipoId, cuentaEmpresaId));
                                        }
                                    }
                                }

                                // LastActivity only moves forward. For example, if the stored
                                // value is 10:05 and now is 10:00, no update runs and the later
                                // value is kept.
                                if (cuentaLastActivity == null || cuentaLastActivity < now)
                                {
                                    // NOTE: Pretty heavy stuff below in a concurrent environment ...

                                    // NOTE: Below we update the last fecha/hora of operacion of the cuenta record.
                                    // We block the row...

                                    UpdateStatement updateStatement = new UpdateStatement(
                                        new DatabaseObject("Sos", "Cuenta")
                                    );

                                    // The statement sets LastActivity to now for the single row
                                    // whose Id is cuentaId.
                                    updateStatement.Columns.Add(new SetColumn("LastActivity", DataType.DateTime, now));
                                    updateStatement.WhereConditions.Add(
                                        new SearchCondition(
                                            new ValuePredicate(
                                                new PredicateColumn("Id", DataType.BigInt),
                                                ComparisonOperator.Equal,
                                                cuentaId
                                            )
                                        )
                                    );

                                    // The command builder is cast to SqlServerCmdBuilder to get a
                                    // BuildCommand that returns a disposable command, which is
                                    // logged and then executed in the open transaction.
                                    using (var cmd = ((SqlServerCmdBuilder<UpdateStatement>)sqlServerApi.UpdateCmdBuilder).BuildCommand(updateStatement))
                                    {
                                        this.Logger.WriteCommand(cmd, "Updating cuenta last activity...");

                                        sqlServerApi.ExecuteNonQuery(cmd);
                                    }
                                }
                            }

                            // A new id of the form GUID@tenant is made on every pass, so a retry
                            // after a duplicated primary key tries again with fresh keys.
                            insertId = $"{Guid.NewGuid()}@{tenantId}";

                            InsertStatement insertStatement = new InsertStatement(
                                new DatabaseObject("Sos", "BankingOperacion")
                            );

                            insertStatement.Columns.Add(new SetColumn("Id", DataType.NVarChar, insertId));
                            insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId.Value));
                            insertStatement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, now));
                            // userId must have a value; a null userId throws here, and the general
                            // handler rolls back, logs and rethrows.
                            insertStatement.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, userId.Value));
                            // New operations start as not manual, with no expansion and with every
                            // business-rule flag false.
                            insertStatement.Columns.Add(new SetColumn("EsManual", DataType.Boolean, false));
                            insertStatement.Columns.Add(new SetColumn("Expansion", DataType.Int, 0));
                            insertStatement.Columns.Add(new SetColumn("SkipBusinessRules0", DataType.Boolean, false));
                            insertStatement.Columns.Add(new SetColumn("BusinessRules0", DataType.Boolean, false));
                            insertStatement.Columns.Add(new SetColumn("BusinessRules1", DataType.Boolean, false));

                            // These columns are always written from the model's indexer, while
                            // those guarded by HasColumn below are written only when the model
                            // carries them.
                            insertStatement.Columns.Add(new SetColumn("OperacionNro", DataType.NVarChar, model["OperacionNro"]));
                            insertStatement.Columns.Add(new SetColumn("OperacionTipoId", DataType.BigInt, model["OperacionTipoId"]));
                            insertStatement.Columns.Add(new SetColumn("FechaOperacion", DataType.DateTime, model["FechaOperacion"]));
                            insertStatement.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTime, model["FechaInformacion"]));

                            insertStatement.Columns.Add(new SetColumn("PersonId", DataType.BigInt, person.Id));

                            // CuentaId is left out when no cuenta number was supplied.
                            if (cuentaId != 0)
                            {
                                insertStatement.Columns.Add(new SetColumn("CuentaId", DataType.BigInt, cuentaId));
                            }

                            if (model.HasColumn("ProductoId"))
                            {
                                insertStatement.Columns.Add(new SetColumn("ProductoId", DataType.BigInt, model["ProductoId"]));
                            }

                            if (model.HasColumn("OficialCuentaUserId"))
                            {
                                insertStatement.Columns.Add(new SetColumn("OficialCuentaUserId", DataType.BigInt, model["OficialCuentaUserId"]));
                            }

                            insertStatement.Columns.Add(new SetColumn("MonedaOperacionId", DataType.BigInt, model["MonedaOperacionId"]));
                            insertStatement.Columns.Add(new SetColumn("MontoMonedaOperacion", DataType.Decimal, model["MontoMonedaOperacion"]));
                            insertStatement.Columns.Add(new SetColumn("MontoMonedaLocal", DataType.Decimal, model["MontoMonedaLocal"]));
                            // Coeficiente is read with GetValueOrDefault, unlike the amount
                            // columns next to it.
                            insertStatement.Columns.Add(new SetColumn("Coeficiente", DataType.Double, model.GetValueOrDefault<double>("Coeficiente")));
                            insertStatement.Columns.Add(new SetColumn("EmpresaTransaccionId", DataType.Int, model["EmpresaTransaccionId"]));

                            if (model.HasColumn("SucursalTransaccionId"))
                            {
                                insertStatement.Columns.Add(new SetColumn("SucursalTransaccionId", DataType.Int, model["SucursalTransaccionId"]));
                            }

                            if (model.HasColumn("CodigoSwift"))
                            {
                                insertStatement.Columns.Add(new SetColumn("CodigoSwift", DataType.NVarChar, model["CodigoSwift"]));
                            }

                            if (model.HasColumn("OtroBanco"))
                            {
                                insertStatement.Columns.Add(new SetColumn("OtroBanco", DataType.NVarChar, model["OtroBanco"]));
                            }

                            if (model.HasColumn("OtroCuenta"))
                            {
                                insertStatement.Columns.Add(new SetColumn("OtroCuenta", DataType.NVarChar, model["OtroCuenta"]));
                            }

                            if (model.HasColumn("OtroIdPersona"))
                            {
                                insertStatement.Columns.Add(new SetColumn("OtroIdPersona", DataType.NVarChar, model["OtroIdPersona"]));
                            }

                            if (model.HasColumn("OtroTipoIdPersona"))
                            {
                                insertStatement.Columns.Add(new SetColumn("OtroTipoIdPersona", DataType.NVarChar, model["OtroTipoIdPersona"]));
                            }

                            if (model.HasColumn("OtroNombrePersona"))
                            {
                                insertStatement.Columns.Add(new SetColumn("OtroNombrePersona", DataType.NVarChar, model["OtroNombrePersona"]));
                            }

                            using (var cmd = ((SqlServerCmdBuilder<InsertStatement>)sqlServerApi.InsertCmdBuilder).BuildCommand(insertStatement))
                            {
                                this.Logger.WriteCommand(cmd, "Inserting operación bancaria...");

                                sqlServerApi.ExecuteNonQuery(cmd);
                            }

                            // The process control row links back to the operation through
                            // OperationId = insertId and OperationTableName, and it stores the
                            // caller's data argument as BusinessRulesIdentifier.
                            insertStatement = new InsertStatement(
                                new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl")
                            );

                            insertStatement.Columns.Add(new SetColumn("Id", DataType.NVarChar, $"{Guid.NewGuid()}@{tenantId}"));
                            insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId.Value));
                            insertStatement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, now));
                            insertStatement.Columns.Add(new SetColumn("OperationId", DataType.NVarChar, insertId));
                            insertStatement.Columns.Add(new SetColumn("OperationTableName", DataType.NVarChar, "BankingOperacion"));
                            insertStatement.Columns.Add(new SetColumn("BusinessRulesIdentifier", DataType.NVarChar, data));
                            insertStatement.Columns.Add(new SetColumn("BusinessRules0", DataType.Boolean, false));
                            insertStatement.Columns.Add(new SetColumn("BusinessRules1", DataType.Boolean, false));
                            insertStatement.Columns.Add(new SetColumn("PersonId", DataType.BigInt, person.Id));

                            // The person's empresa and sucursal are copied only when they are
                            // positive; otherwise those columns are left out.
                            if (person.EmpresaTransId > 0)
                            {
                                insertStatement.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Int, person.EmpresaTransId));
                            }

                            if (person.SucursalTransId > 0)
                            {
                                insertStatement.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Int, person.SucursalTransId));
                            }

                            // This is the same EmpresaTransaccionId stored on the operation row,
                            // written here under the name EmpresaOperacionId.
                            insertStatement.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Int, model["EmpresaTransaccionId"]));

                            if (model.HasColumn("SucursalTransaccionId"))
                            {
                                insertStatement.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Int, model["SucursalTransaccionId"]));
                            }
                            
                            // ExecutionId is written only when executionId counts as present under
                            // IsPresent; otherwise the column is omitted.
                            if (executionId.IsPresent())
                            {
                                insertStatement.Columns.Add(new SetColumn("ExecutionId", DataType.NVarChar, executionId));
                            }

                            using (var cmd = ((SqlServerCmdBuilder<InsertStatement>)sqlServerApi.InsertCmdBuilder).BuildCommand(insertStatement))
                            {
                                this.Logger.WriteCommand(cmd, "Inserting business rules process control record...");

                                sqlServerApi.ExecuteNonQuery(cmd);
                            }

                            // The person update, the cuenta update and both inserts commit
                            // together. The break that follows is what ends the loop; without it,
                            // passes with persist above zero would insert the operation again.
                            sqlServerApi.CommitTransaction();                           

                            break;
                        }
                        catch (ValidationException)
                        {
                            // Validation failures such as a missing person or cuenta are not
                            // retried; the caller receives them unchanged.
                            sqlServerApi.RollbackTransaction();
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException e)
                        {
                            // The rollback undoes all work from this pass. Unless attempts are
                            // used up, the loop starts over, reads the model again and makes new
                            // GUIDs.
                            sqlServerApi.RollbackTransaction();

                            if (persist == 0)
                            {
                                this.Logger.Error("Fallo en " + this.GetType().FullName + ".Upsert", e);
                                throw;
                            }

                            // A retry only logs a warning; an error is logged only when the last
                            // attempt fails.
                            this.Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                        }
                        catch (DataAccessException e)
                        {
                            // Data access errors other than a duplicate key end the call after
                            // being logged, without a retry.
                            sqlServerApi.RollbackTransaction();
                            this.Logger.Error("Fallo en " + this.GetType().FullName + ".Upsert", e);
                            throw;
                        }
                        catch (Exception e)
                        {
                            // Every other exception also rolls back, is logged and is rethrown;
                            // this includes a NotSupportedException, which the outer handler then
                            // converts.
                            sqlServerApi.RollbackTransaction();
                            this.Logger.Error("Fallo en " + this.GetType().FullName + ".Upsert", e);
                            throw;
                        }
                    }
                    while (persist > 0);
                }
                finally
                {
                    // The connection is closed whether the loop ended by commit or by exception.
                    sqlServerApi.CloseConnection();
                }
            }
            catch (NotSupportedException ex)
            {
                // A NotSupportedException from anywhere in the block reaches the caller as a
                // ValidationException with the same message.
                throw new ValidationException(ex.Message);
            }
        }
    }
}
