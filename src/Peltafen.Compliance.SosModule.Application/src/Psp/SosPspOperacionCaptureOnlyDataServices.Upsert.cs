/*
 * Records one PSP operation for a tenant inside a SQL transaction and returns no data. On the
 * first Upsert of an instance, it reads the tenant setting that decides whether people are looked
 * up across empresas. Each transaction pass then resolves the person and updates their system
 * last-modification time, reads their Customer actividad, and optionally checks the account and
 * advances its last activity. It then inserts a Sos.PspOperacion row and a
 * Sos.CaptureBusinessRulesProcessControl row that points at it. Validation failures roll back and
 * propagate, duplicate primary keys roll back and retry with fresh ids up to three passes in
 * total, and any other failure rolls back, is logged and is rethrown.
 */
using Abp.Dependency;
using Abp.MultiTenancy;
using System;
using System.Data;
using System.Data.Common;

using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.SosModule.Psp
{

    /// <summary>
    /// Data service for PSP operations, intended to be used only for data capture (no datasets return)
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosPspOperacionCaptureOnlyDataServices : DataServices, ITransientDependency
    {
        /// <summary>
        /// One-shot flag that stays true until CacheServiceRequiredData has run for this instance,
        /// so the setting is read on the first Upsert only and _spbe is reused afterwards; since
        /// the class is registered as transient, each resolved instance reads it on its own first
        /// call.
        /// </summary>
        private bool _cacheServiceRequiredData;

        // Cached value of the tenant setting "People.SharePeopleBetweenEmpresas"
        private bool _spbe;

        /// <summary>
        /// Sets the localization source that L() uses for the validation messages, and the initial
        /// cache state.
        /// </summary>
        public SosPspOperacionCaptureOnlyDataServices()
        {
            LocalizationSourceName = "Sos";

            // _spbe starts true, so if the setting cannot be parsed, person lookups do not filter
            // by empresa.
            _spbe = true;
            _cacheServiceRequiredData = true;
        }

        /// <summary>
        /// Loads the share-people setting into _spbe at most once per instance; the tenantId passed
        /// on the first call decides the cached value, and later calls with a different tenant
        /// reuse it.
        /// </summary>
        private void CacheServiceRequiredData(int tenantId)
        {
            if (_cacheServiceRequiredData)
            {
                // The flag is cleared before the read, so an exception while reading the setting
                // is not retried on later calls and _spbe keeps its previous value.
                _cacheServiceRequiredData = false;
                // use a new UoW to prevent setting cache values lost if upper layer UoW fails
                using var uow = UnitOfWorkManager.Begin();
                // Scopes the setting read to the given tenant for the duration of this unit of
                // work.
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    // share people between empresas. Default to true (New default value).
                    if (bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out bool spbe))
                    {
                        // A missing setting falls back to "true" and parses to true, and a stored
                        // "False" gives false; text that bool.TryParse rejects leaves _spbe at its
                        // prior value.
                        _spbe = spbe;
                    }
                    uow.Complete();
                }
            }
        }

               /// <summary>
               /// Inserts one PSP operation and its business-rules control record from the values
               /// in model. Both tenantId and userId must have values, executionId is stored only
               /// when present, and data becomes the BusinessRulesIdentifier of the control record.
               /// OperacionNro, OperacionTipoId, the two dates, MonedaOperacionId, both amounts and
               /// EmpresaTransaccionId are read through the indexer with no presence check; other
               /// optional columns are added only when the model has them.
               /// </summary>
               public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            // Total passes allowed for duplicate-key retries: the counter drops at the start of
            // each pass, so passes run with 2, 1 and 0 left, and a duplicate key on the third pass
            // is rethrown.
            int attemptCount = 3;

            if (model is null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // The (int) casts of tenantId that follow throw InvalidOperationException if it is
            // null.
            ThrowHelper.EnsureTenantId(tenantId);
            CacheServiceRequiredData((int)tenantId);

            // One timestamp is taken for the whole call and reused for the person, the account's
            // last activity and both inserted rows; because it is outside the loop, every retry
            // pass shares it too.
            var dbNow = Abp.Timing.Clock.Now;
            dbNow = dbNow.Truncate();

            // A cuentaId of 0 means no account was resolved and keeps CuentaId out of the insert;
            // actividadPersonaId stays null when the person has no Customer row or the row's
            // ActividadId is NULL.
            Person person = null;
            long cuentaId = 0;
            long? actividadPersonaId = null;

            try
            {
                SqlServerApi sqlServerApi = GetSqlServerApi(tenantId);

                try
                {
                    sqlServerApi.OpenConnection();

                    // Each pass runs the whole capture in its own transaction; the loop ends
                    // either through break after the commit or through a rethrown exception.
                    do
                    {
                        attemptCount--;
                        sqlServerApi.BeginTransaction();

                        try
                        {
                      
                            // A missing PersonIdentification becomes an empty string, so the
                            // lookup receives "" rather than null.
                            var personIdentification = model.GetValueOrDefault<string>("PersonIdentification") ?? "";
                            var personIdentificationTypeId = model.GetValueOrDefault<long>("PersonIdentificationTypeId");

                            // Obtain Person
                            if (_spbe)
                            {
                                // Do not filter by empresa
                                person = sqlServerApi.GetPerson((int)tenantId, personIdentification, personIdentificationTypeId);
                                // A soft-deleted person is treated like a missing one and reported
                                // as a validation failure, which rolls back and propagates without
                                // retry.
                                if (person is null || person.IsDeleted)
                                {
                                    throw new ValidationException(L("Operacion.Val.Person.NotFound.0", personIdentification, personIdentificationTypeId));
                                }

                            }
                            else
                            {
                                // Try to obtain person with eempresaId/personIdentification/personIdentificationTypeId...
                                var personaEmpresaId = model.GetValueOrDefault<int>("PersonEmpresaId");
                                // With sharing disabled, the person must also belong to the
                                // empresa given by PersonEmpresaId, and the not-found message then
                                // includes that empresa id.
                                person = sqlServerApi.GetPerson((int)tenantId, personIdentification, personIdentificationTypeId, personaEmpresaId);

                                if (person is null || person.IsDeleted)
                                {
                                    throw new ValidationException(L("Operacion.Val.Person.NotFound.1", personIdentification, personIdentificationTypeId, personaEmpresaId));
                                }
                            }


                            // Update last activty
                            sqlServerApi.SetPersonSystemLastModificationTime(person.Id, dbNow);


                            // Get existent actividadCustomer record
                            using (var dataReader = sqlServerApi.CreateCommand(CommandType.Text, -1))
                            {
                                // Only the first Customer row for the person is read; its
                                // ActividadId becomes the fallback actividad for the operation.
                                dataReader.CommandText = "SELECT [Id], [ActividadId] FROM [People].[Customer] WHERE [PersonId] = @p_PersonId";
                                dataReader.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = person.Id});

                                using var dataRow = sqlServerApi.ExecuteReader(dataReader);
                                if (dataRow.Read())
                                {
                                    dataRow.GetInt64(0);
                                    // A NULL ActividadId yields null, so no actividad is taken
                                    // from the Customer row.
                                    actividadPersonaId = dataRow.IsDBNull(1) ? null : dataRow.GetInt64(1);
                                }
                            }

                            // The account block runs only for a non-blank CuentaNumero; otherwise
                            // cuentaId stays 0 and the operation is stored without an account.
                            if (!string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("CuentaNumero")))
                            {
                                var cuentaNumero = model.GetValueOrDefault<string>("CuentaNumero");
                                var cuentaTipoId = model.GetValueOrDefault<long>("CuentaTipoId");
                                var cuentaEmpresaId = model.GetValueOrDefault<int>("CuentaEmpresaId");

                                // Ensure cuenta exists (and obtain its last activity)
                                DateTime? cuentaLastActivity;
                                using (var selCuentaCmd = sqlServerApi.CreateCommand(CommandType.Text, -1))
                                {
                                    // The account is matched on number, type, empresa and tenant
                                    // together, and only the first matching row is read.
                                    selCuentaCmd.CommandText = @"SELECT [Id], [IsDeleted], [LastActivity] FROM [Sos].[Cuenta]
                                                   WHERE [NumeroCuenta] = @p_NumeroCuenta
                                                     AND [TipoCuentaId] = @p_TipoCuentaId
                                                     AND [EmpresaId] = @p_EmpresaId
                                                     AND [TenantId] = @p_TenantId";
                                    // The NVarChar parameter size equals the account number's
                                    // length, for example 10 for a ten-character number.
                                    selCuentaCmd.Parameters.Add(new SqlParameter("@p_NumeroCuenta", SqlDbType.NVarChar) { Value = cuentaNumero, Size = cuentaNumero.Length });
                                    selCuentaCmd.Parameters.Add(new SqlParameter("@p_TipoCuentaId", SqlDbType.BigInt) { Value = cuentaTipoId });
                                    selCuentaCmd.Parameters.Add(new SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = cuentaEmpresaId });
                                    selCuentaCmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });

                                    using var cuentaReader = sqlServerApi.ExecuteReader(selCuentaCmd);
                                    if (cuentaReader.Read())
                                    {
                                        cuentaId = cuentaReader.GetInt64(0);
                                        bool isDeleted = cuentaReader.GetBoolean(1);

                                        // A soft-deleted account is rejected with the same message
                                        // key and arguments as a missing one, so callers cannot
                                        // tell the two apart.
                                        if (isDeleted)
                                        {
                                            throw new ValidationException(L("Operacion.Val.Cuenta.NotFound", cuentaNumero, cuentaTipoId, cuentaEmpresaId));
                                        }

                                        // A NULL LastActivity becomes null, which always triggers
                                        // the update below.
                                        cuentaLastActivity = cuentaReader.IsDBNull(2) ? null : cuentaReader.GetDateTime(2);
                                    }
                                    else
                                    {
                                        throw new ValidationException(L("Operacion.Val.Cuenta.NotFound", cuentaNumero, cuentaTipoId, cuentaEmpresaId));
                                    }
                                }

                                // Last activity only moves forward: with a stored 10:05 and a
                                // dbNow of 10:00 no update runs, while NULL or 09:55 is
                                // overwritten with 10:00.
                                if (!cuentaLastActivity.HasValue || cuentaLastActivity < dbNow)
                                {
                                    // Update cuenta's last activity
                                    var updStatement = new UpdateStatement(new DatabaseObject("Sos", "Cuenta", null));
                                    // Only LastActivity is set, and the row is matched by the Id
                                    // read above.
                                    updStatement.Columns.Add(new SetColumn("LastActivity", DataType.DateTime, dbNow));
                                    updStatement.WhereConditions.Add(new SearchCondition(new Predicate[] {
                                        new ValuePredicate(
                                            new PredicateColumn("Id", DataType.BigInt),
                                            ComparisonOperator.Equal,
                                            cuentaId, true)
                                    }));
                                    using (var updCuentaCmd = sqlServerApi.UpdateCmdBuilder.BuildCommand(updStatement))
                                    {
                                        Logger.WriteCommand(updCuentaCmd, "Updating cuenta last activity...");
                                        sqlServerApi.ExecuteNonQuery(updCuentaCmd);
                                    }
                                }
                            }

                            // Generate new operacion id.
                            var id = $"{Guid.NewGuid()}@{tenantId}";

                            // Insert operacion row in db
                            var insPspOperacionStmt = new InsertStatement(new DatabaseObject("Sos", "PspOperacion", null));
                            // The id is a new GUID followed by "@" and the tenant, for example
                            // "<guid>@7" for tenant 7; because it is regenerated on each pass, a
                            // retry after a duplicate key inserts under a different id.
                            insPspOperacionStmt.Columns.Add(new SetColumn("Id", DataType.NVarChar, id));
                            insPspOperacionStmt.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId.Value));
                            insPspOperacionStmt.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, dbNow));
                            // userId.Value throws InvalidOperationException when userId is null;
                            // the general catch then rolls back, logs and rethrows.
                            insPspOperacionStmt.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, userId.Value));
                            // Every captured operation starts with EsManual, SkipBusinessRules0
                            // and both business-rule flags set to 0 and Expansion set to 0.
                            insPspOperacionStmt.Columns.Add(new SetColumn("EsManual", DataType.Bit, 0));
                            insPspOperacionStmt.Columns.Add(new SetColumn("Expansion", DataType.Int, 0));
                            insPspOperacionStmt.Columns.Add(new SetColumn("SkipBusinessRules0", DataType.Bit, 0));
                            insPspOperacionStmt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 0));
                            insPspOperacionStmt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, 0));
                            // These values use the indexer without a HasColumn check, unlike the
                            // optional columns further down.
                            insPspOperacionStmt.Columns.Add(new SetColumn("OperacionNro", DataType.NVarChar, model["OperacionNro"]));
                            insPspOperacionStmt.Columns.Add(new SetColumn("OperacionTipoId", DataType.BigInt, model["OperacionTipoId"]));
                            insPspOperacionStmt.Columns.Add(new SetColumn("FechaOperacion", DataType.DateTime, model["FechaOperacion"]));
                            insPspOperacionStmt.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTime, model["FechaInformacion"]));
                            insPspOperacionStmt.Columns.Add(new SetColumn("PersonId", DataType.BigInt, person.Id));
                            // CuentaId is written only when an account was resolved, meaning
                            // cuentaId is nonzero.
                            if (cuentaId != 0)
                                insPspOperacionStmt.Columns.Add(new SetColumn("CuentaId", DataType.BigInt, cuentaId));
                            // Optional columns are added only when the model carries them, so the
                            // insert leaves them out otherwise.
                            if (model.HasColumn("ProductoId"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("ProductoId", DataType.BigInt, model["ProductoId"]));
                            if (model.HasColumn("ModalidadPagoId"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("ModalidadPagoId", DataType.BigInt, model["ModalidadPagoId"]));
                            if (model.HasColumn("CanalOperacionId"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("CanalOperacionId", DataType.BigInt, model["CanalOperacionId"]));

                            // A positive ActividadPersonaId from the model wins; otherwise a
                            // positive Customer ActividadId is used. For example, model 0 with
                            // Customer 42 stores 42, model 15 with Customer 42 stores 15, and when
                            // neither is positive the column is omitted.
                            if (model.GetValueOrDefault<long>("ActividadPersonaId") > 0)
                                insPspOperacionStmt.Columns.Add(new SetColumn("ActividadPersonaId", DataType.BigInt, model["ActividadPersonaId"]));
                            else if (actividadPersonaId != null && actividadPersonaId > 0)
                                insPspOperacionStmt.Columns.Add(new SetColumn("ActividadPersonaId", DataType.BigInt, (long)actividadPersonaId));

                            insPspOperacionStmt.Columns.Add(new SetColumn("MonedaOperacionId", DataType.BigInt, model["MonedaOperacionId"]));
                            insPspOperacionStmt.Columns.Add(new SetColumn("MontoMonedaOperacion", DataType.Decimal, model["MontoMonedaOperacion"]));
                            insPspOperacionStmt.Columns.Add(new SetColumn("MontoMonedaLocal", DataType.Decimal, model["MontoMonedaLocal"]));
                            // Coeficiente is read through GetValueOrDefault<double> rather than
                            // the indexer used for the amounts.
                            insPspOperacionStmt.Columns.Add(new SetColumn("Coeficiente", DataType.Double, model.GetValueOrDefault<double>("Coeficiente")));
                            insPspOperacionStmt.Columns.Add(new SetColumn("EmpresaTransaccionId", DataType.Int, model["EmpresaTransaccionId"]));
                            
                            // Sucursal, card, country, tax-id and CBU columns below all follow the
                            // same present-only pattern.
                            if (model.HasColumn("SucursalTransaccionId"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("SucursalTransaccionId", DataType.Int, model["SucursalTransaccionId"]));

                            if (model.HasColumn("TarjetaNro"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("TarjetaNro", DataType.NVarChar, model["TarjetaNro"]));

                            if (model.HasColumn("PaisOrigenId"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("PaisOrigenId", DataType.BigInt, model["PaisOrigenId"]));
                            if (model.HasColumn("PaisDestinoId"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("PaisDestinoId", DataType.BigInt, model["PaisDestinoId"]));
                           
                            if (model.HasColumn("IdTributariaOrigen"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("IdTributariaOrigen", DataType.NVarChar, model["IdTributariaOrigen"]));
                            if (model.HasColumn("IdTributariaDestino"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("IdTributariaDestino", DataType.NVarChar, model["IdTributariaDestino"]));
                            if (model.HasColumn("CbuOrigen"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("CbuOrigen", DataType.NVarChar, model["CbuOrigen"]));
                            if (model.HasColumn("CbuDestino"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("CbuDestino", DataType.NVarChar, model["CbuDestino"]));
                            if (model.HasColumn("TipoCbuOrigenId"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("TipoCbuOrigenId", DataType.BigInt, model["TipoCbuOrigenId"]));
                            if (model.HasColumn("TipoCbuDestinoId"))
                                insPspOperacionStmt.Columns.Add(new SetColumn("TipoCbuDestinoId", DataType.BigInt, model["TipoCbuDestinoId"]));
                            
                            // The operation row is written before the control record, whose
                            // OperationId refers to it.
                            using (var insPspOperacionCmd = sqlServerApi.InsertCmdBuilder.BuildCommand(insPspOperacionStmt))
                            {
                                Logger.WriteCommand(insPspOperacionCmd, "Inserting operación PSP...");
                                sqlServerApi.ExecuteNonQuery(insPspOperacionCmd);
                            }

                            // Insert record on Sos.CaptureBusinessRulesProcessControl
                            insPspOperacionStmt = new InsertStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl", null));
                            // The control record gets its own GUID@tenant id, independent of the
                            // operation id, and the statement variable is reused for this second
                            // insert.
                            insPspOperacionStmt.Columns.Add(new SetColumn("Id", DataType.NVarChar, $"{Guid.NewGuid()}@{tenantId}"));
                            insPspOperacionStmt.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId.Value));
                            insPspOperacionStmt.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, dbNow));
                            // Links the control record to the operation through the operation id
                            // and the table name.
                            insPspOperacionStmt.Columns.Add(new SetColumn("OperationId", DataType.NVarChar, id));
                            insPspOperacionStmt.Columns.Add(new SetColumn("OperationTableName", DataType.NVarChar, "PspOperacion"));
                            // The data argument is stored as the business-rules identifier.
                            insPspOperacionStmt.Columns.Add(new SetColumn("BusinessRulesIdentifier", DataType.NVarChar, data));
                            insPspOperacionStmt.Columns.Add(new SetColumn("BusinessRules0", DataType.Bit, 0));    // Business rules 0, it will be set to true when the BR0 is checked
                            insPspOperacionStmt.Columns.Add(new SetColumn("BusinessRules1", DataType.Bit, 0));    // Business rules 1, it will be set to true when the BR1 is checked
                            insPspOperacionStmt.Columns.Add(new SetColumn("PersonId", DataType.BigInt, person.Id));

                            // The person's empresa and sucursal are copied only when positive; a
                            // null or 0 value leaves the column out.
                            if ((int)(person.EmpresaTransId ?? 0) > 0)
                                insPspOperacionStmt.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Int, person.EmpresaTransId));
                            if ((int)(person.SucursalTransId ?? 0) > 0)
                                insPspOperacionStmt.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Int, person.SucursalTransId));

                            // EmpresaOperacionId repeats the operation's EmpresaTransaccionId, and
                            // SucursalOperacionId its optional SucursalTransaccionId, so the
                            // control record carries both the person's and the operation's empresa
                            // and sucursal.
                            insPspOperacionStmt.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Int, model["EmpresaTransaccionId"]));

                            if (model.HasColumn("SucursalTransaccionId"))
                             insPspOperacionStmt.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Int, model["SucursalTransaccionId"]));
                            // ExecutionId is written only when executionId.IsPresent() returns
                            // true.
                            if (executionId.IsPresent())
                                insPspOperacionStmt.Columns.Add(new SetColumn("ExecutionId", DataType.NVarChar, executionId));

                            using (var insBRPCCmd = sqlServerApi.InsertCmdBuilder.BuildCommand(insPspOperacionStmt))
                            {
                                Logger.WriteCommand(insBRPCCmd, $"Inserting business rules process control record...");
                                sqlServerApi.ExecuteNonQuery(insBRPCCmd);
                            }

                            // The person and account updates and both inserts are committed
                            // together, and break then leaves the retry loop.
                            sqlServerApi.CommitTransaction();
                            break;
                        }
                        catch (ValidationException)
                        {
                            // Validation failures are not retried: the pass is rolled back and the
                            // exception reaches the caller unchanged.
                            sqlServerApi.RollbackTransaction();
                            // BR0 related validations, result can be passed to the caller.
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException x)
                        {
                            // A duplicate primary key rolls back the pass; with passes left, it is
                            // logged as a warning and the loop starts over with freshly generated
                            // ids.
                            sqlServerApi.RollbackTransaction();

                            // attemptCount reaches 0 only on the third pass, so the third
                            // duplicate key is logged as an error and rethrown.
                            if (attemptCount == 0)
                            {
                                Logger.Error($"Fallo en {GetType().FullName}.Upsert", x);
                                throw; // Just fail with the original exception
                            }

                            Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                        }
                        catch (DataAccessException sqlx)
                        {
                            // Other data-access failures are rolled back, logged and rethrown
                            // without retry.
                            sqlServerApi.RollbackTransaction();
                            Logger.Error($"Fallo en {GetType().FullName}.Upsert", sqlx);
                            throw;
                        }
                        catch (Exception x)
                        {
                            // Any remaining exception, including a NotSupportedException, is
                            // rolled back and logged here before the outer handler sees it.
                            sqlServerApi.RollbackTransaction();
                            Logger.Error($"Fallo en {GetType().FullName}.Upsert", x);
                            throw;
                        }

                    } while (attemptCount > 0);

                    
                }
                finally
                {
                    // Runs after the commit, after a rethrow and on any other exit, so the
                    // connection opened above is closed on every path.
                    sqlServerApi.CloseConnection();
                }
            }

            catch (NotSupportedException notSupportedException)
            {
                // A NotSupportedException from obtaining the API or from the transaction work
                // reaches the caller as a ValidationException with the same message.
                throw new ValidationException(notSupportedException.Message);
            }
            
        }
    }

}
