/*
 * Records one change operation for a tenant in a single SQL Server transaction. It checks that the
 * referenced person exists, optionally resolves an account and moves its last-activity time
 * forward, inserts the operation row, and then inserts a business-rules control row that points at
 * it. A tenant setting, read once per instance, decides whether persons are looked up across all
 * companies or only within the company given in the model. Upsert drives the whole flow: it caches
 * that setting, opens the connection, and retries the transactional body only when a duplicated
 * primary key is reported, for at most three attempts. Validation failures roll back and reach the
 * caller unchanged, while NotSupportedException is turned into a ValidationException.
 */
using System;
using System.Data;
using System.Data.Common;
using Abp.Dependency;
using Abp.MultiTenancy;
using Abp.Timing;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.SosModule.Sgr
{
    /// <summary>
    /// Servicio para la entidad:
    /// - SosSgrOperacion (SOS - Operacion de cambio para SGR)
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Host)]
    public class SosSgrOperacionCaptureOnlyDataServices : DataServices, ITransientDependency
    {
        /// <summary>
        /// True until the tenant setting has been read; CacheServiceRequiredData clears it so the
        /// read happens at most once for this instance.
        /// </summary>
        private bool _cacheServiceRequiredData;
        /// <summary>
        /// When true, persons are matched by identification and type only; when false, the model's
        /// PersonEmpresaId is added to the lookup. Starts true and stays true unless the setting
        /// parses to false.
        /// </summary>
        private bool _spbe;
        /// <summary>
        /// Sets the localization source used by L for the validation messages, and the defaults
        /// that hold until the tenant setting is read.
        /// </summary>
        public SosSgrOperacionCaptureOnlyDataServices()
        {
            LocalizationSourceName = "Sos";
            // Default values:
            _spbe = true;
            _cacheServiceRequiredData = true;
        }
        /// <summary>
        /// Reads the sharing setting inside its own unit of work with the tenant switched, so the
        /// lookup is scoped to that tenant rather than the ambient one. Only the tenant passed on
        /// the first call is read; later calls with another tenant reuse the cached value.
        /// </summary>
        private void CacheServiceRequiredData(int tenantId)
        {
            if (_cacheServiceRequiredData)
            {
                // Cleared before the read, so a read that throws is not attempted again and _spbe
                // keeps its default of true.
                _cacheServiceRequiredData = false;

                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                    {
                        // A missing setting falls back to "true"; a value that does not parse as a
                        // boolean leaves _spbe unchanged, e.g. "yes" keeps true.
                        if (bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out bool res))
                        {
                            _spbe = res;
                        }

                        uow.Complete();
                    }
                }
            }
        }

        /// <summary>
        /// Graba en SosSgrOperacion SOLAMENTE la operación de cambio 
        /// (NO realiza la comparación ni tampoco el callback al cliente).
        /// </summary>
        /// <remarks>
        /// Para cambiar los permisos en los objetos de base de datos:
        /// <code>GRANT INSERT ON [Sos].[SgrOperacion] TO [sgcRole];</code>
        /// <code>GRANT UPDATE ON [Sos].[Cuenta] TO [sgcRole];</code>
        /// <code>GRANT INSERT ON [Sos].[CaptureBusinessRulesProcessControl] TO [sgcRole];</code>
        /// </remarks>
        /// <param name="tenantId">Id del tenant que está realizando la operación de carga.</param>
        /// <param name="userId">Id del usuario que está realizando la operación de carga.</param>
        /// <param name="model">Fila que contiene los datos a insertar (recibido por la carga).</param>
        /// <param name="executionId">Un identificador opcional del origen de la operación de carga.</param>
        /// <param name="data">Identificadores opcionales de situaciones excepcionales que se deben tratar en los procesos de validación de reglas de negocio.</param>
        /// <exception cref="ValidationException">Si algún valor recibido por el parámetro model es incorrecto.</exception>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="DataAccessException"></exception>
        public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            // The tenant id is dereferenced right after EnsureTenantId, and the cached setting
            // must be known before the person lookup chooses its branch.
            if (model == null) throw new ArgumentNullException(nameof(model));
            ThrowHelper.EnsureTenantId(tenantId);
            CacheServiceRequiredData(tenantId!.Value);

            // Taken once, before the retry loop, so every attempt stamps the person, the account
            // and both inserted rows with the same time.
            var currentTime = Clock.Now.Truncate();

            // Attempt budget: decremented at the top of each pass, so passes run with 2, 1 and
            // then 0 remaining; a duplicated key on the pass that reaches 0 is rethrown, giving at
            // most three attempts.
            int retryCounter = 3;
            try
            {
                SqlServerApi sa = GetSqlServerApi(tenantId);
                try
                {
                    // The connection stays open across all attempts and is closed only in the
                    // finally block; each attempt gets its own transaction.
                    sa.OpenConnection();
                    do
                    {
                        retryCounter--;
                        sa.BeginTransaction();
                        try
                        {
                            // Validación de la existencia de la persona.
                            string pident = model.GetValueOrDefault<string>("PersonIdentification") ?? "";
                            long ptypeid = model.GetValueOrDefault<long>("PersonIdentificationTypeId");

                            Person? person;
                            // The two branches differ only in whether the company id takes part in
                            // the lookup and in which message key reports the failure; a person
                            // flagged deleted is treated the same as one not found.
                            if (_spbe)
                            {
                                person = sa.GetPerson(tenantId!.Value, pident, identificationTypeId: ptypeid);
                                if (person == null || person.IsDeleted)
                                {
                                    throw new ValidationException(L("Operacion.Val.Person.NotFound.0", pident, ptypeid));
                                }
                            }
                            else
                            {
                                var empresaPid = model.GetValueOrDefault<int>("PersonEmpresaId");
                                person = sa.GetPerson(tenantId!.Value, pident, identificationTypeId: ptypeid, empresaId: empresaPid);
                                if (person == null || person.IsDeleted)
                                {
                                    throw new ValidationException(L("Operacion.Val.Person.NotFound.1", pident, ptypeid, empresaPid));
                                }
                            }

                            // Runs inside the transaction, so this timestamp is undone if a later
                            // step fails and the attempt is rolled back.
                            sa.SetPersonSystemLastModificationTime(person.Id, currentTime);

                            // Validación del Id de cuenta.
                            long cuentaId = 0;
                            // The account is optional: with no number, cuentaId stays 0 and no
                            // CuentaId column is written to the operation row.
                            if (!string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("CuentaNumero")))
                            {
                                string cnumero = model.GetValueOrDefault<string>("CuentaNumero")!;
                                long tcuenta = model.GetValueOrDefault<long>("CuentaTipoId");
                                int ecuenta = model.GetValueOrDefault<int>("CuentaEmpresaId");
                                DateTime? lastActivity;

                                using DbCommand cmd1 = sa.CreateCommand(CommandType.Text);
                                // Looks the account up by number, type, company and tenant; only
                                // the first row returned is read.
                                cmd1.CommandText = "SELECT [Id], [IsDeleted], [LastActivity] FROM [Sos].[Cuenta]\r\n" +
                                                           "WHERE [NumeroCuenta] = @p_NumeroCuenta\r\n" +
                                                           "  AND [TipoCuentaId] = @p_TipoCuentaId\r\n" +
                                                           "  AND [EmpresaId] = @p_EmpresaId\r\n" +
                                                           "  AND [TenantId] = @p_TenantId";
                                cmd1.Parameters.Add(new SqlParameter("@p_NumeroCuenta", SqlDbType.NVarChar) { Value = cnumero, Size = cnumero.Length });
                                cmd1.Parameters.Add(new SqlParameter("@p_TipoCuentaId", SqlDbType.BigInt) { Value = tcuenta });
                                cmd1.Parameters.Add(new SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = ecuenta });
                                cmd1.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId!.Value });

                                using (var reader = sa.ExecuteReader(cmd1))
                                {
                                    if (reader.Read())
                                    {
                                        cuentaId = reader.GetInt64(0);
                                        // A deleted account produces the same NotFound message as
                                        // a missing one, so callers cannot tell the two apart.
                                        if (reader.GetBoolean(1))
                                        {
                                            throw new ValidationException(L("Operacion.Val.Cuenta.NotFound", cnumero, tcuenta, ecuenta));
                                        }
                                        // A NULL LastActivity becomes a null value, which the
                                        // following check treats as needing an update.
                                        lastActivity = reader.IsDBNull(2) ? null : reader.GetDateTime(2);
                                    }
                                    else
                                    {
                                        throw new ValidationException(L("Operacion.Val.Cuenta.NotFound", cnumero, tcuenta, ecuenta));
                                    }
                                }

                                /* Actualización del LastActivity de la cuenta */
                                if (!lastActivity.HasValue || lastActivity < currentTime)
                                {
                                    // Reached only when the stored activity is null or earlier
                                    // than currentTime, so a later value is never moved backwards;
                                    // e.g. stored 10:05 with currentTime 10:00 leaves the row
                                    // untouched.
                                    var upd = new UpdateStatement(new DatabaseObject("Sos", "Cuenta"));
                                    upd.Columns.Add(new SetColumn("LastActivity", DataType.DateTime, currentTime));
                                    upd.WhereConditions.Add(new SearchCondition(
                                                                new ValuePredicate(new PredicateColumn("Id"),
                                                                                   ComparisonOperator.Equals,
                                                                                   cuentaId)));
                                    using (DbCommand cmd = sa.UpdateCmdBuilder.BuildCommand(upd))
                                    {
                                        Logger.WriteCommand(cmd, "Updating cuenta last activity...");
                                        sa.ExecuteNonQuery(cmd);
                                    }
                                }
                            }

                            /* Inserción del registro de operación realizada */
                            var pk = $"{Guid.NewGuid()}@{tenantId}";
                            // The operation id is a new GUID, "@", then the tenant id, and it is
                            // reused as OperationId in the control row. A fresh GUID is made on
                            // each attempt, which is what lets a retry after a duplicated key
                            // succeed.
                            var ins1 = new InsertStatement(new DatabaseObject("Sos", "SgrOperacion"));
                            ins1.Columns.Add(new SetColumn("Id", DataType.String, pk));
                            ins1.Columns.Add(new SetColumn("TenantId", DataType.Int32, tenantId.Value));
                            ins1.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, currentTime));
                            ins1.Columns.Add(new SetColumn("CreatorUserId", DataType.Int64, userId.Value));
                            // Every captured row starts with these fixed values, with the manual
                            // flag off, no expansion and all business-rule flags false.
                            ins1.Columns.Add(new SetColumn("EsManual", DataType.Boolean, false));
                            ins1.Columns.Add(new SetColumn("Expansion", DataType.Int32, 0));
                            ins1.Columns.Add(new SetColumn("SkipBusinessRules0", DataType.Boolean, false));
                            ins1.Columns.Add(new SetColumn("BusinessRules0", DataType.Boolean, false));
                            ins1.Columns.Add(new SetColumn("BusinessRules1", DataType.Boolean, false));

                            // Required model columns are read with the indexer; ProductoId,
                            // OficialCuentaUserId and SucursalTransaccionId are written only when
                            // the model has them, and Coeficiente is read with GetValueOrDefault.
                            ins1.Columns.Add(new SetColumn("OperacionNro", DataType.String, model["OperacionNro"]));
                            ins1.Columns.Add(new SetColumn("OperacionTipoId", DataType.Int64, model["OperacionTipoId"]));
                            ins1.Columns.Add(new SetColumn("FechaOperacion", DataType.DateTime, model["FechaOperacion"]));
                            ins1.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTime, model["FechaInformacion"]));
                            ins1.Columns.Add(new SetColumn("PersonId", DataType.Int64, person.Id));
                            if (cuentaId != 0)
                            {
                                ins1.Columns.Add(new SetColumn("CuentaId", DataType.Int64, cuentaId));
                            }
                            if (model.HasColumn("ProductoId"))
                            {
                                ins1.Columns.Add(new SetColumn("ProductoId", DataType.Int64, model["ProductoId"]));
                            }
                            if (model.HasColumn("OficialCuentaUserId"))
                            {
                                ins1.Columns.Add(new SetColumn("OficialCuentaUserId", DataType.Int64, model["OficialCuentaUserId"]));
                            }
                            ins1.Columns.Add(new SetColumn("MonedaOperacionId", DataType.Int64, model["MonedaOperacionId"]));
                            ins1.Columns.Add(new SetColumn("MontoMonedaOperacion", DataType.Decimal, model["MontoMonedaOperacion"]));
                            ins1.Columns.Add(new SetColumn("MontoMonedaLocal", DataType.Decimal, model["MontoMonedaLocal"]));
                            ins1.Columns.Add(new SetColumn("Coeficiente", DataType.Double, model.GetValueOrDefault<double>("Coeficiente")));
                            ins1.Columns.Add(new SetColumn("EmpresaTransaccionId", DataType.Int32, model["EmpresaTransaccionId"]));
                            if (model.HasColumn("SucursalTransaccionId"))
                            {
                                ins1.Columns.Add(new SetColumn("SucursalTransaccionId", DataType.Int32, model["SucursalTransaccionId"]));
                            }
                            // The operation row is inserted before the control row because the
                            // control row refers to it by pk within the same transaction.
                            using (DbCommand cmd = sa.InsertCmdBuilder.BuildCommand(ins1))
                            {
                                Logger.WriteCommand(cmd, "Inserting operación SGR...");
                                sa.ExecuteNonQuery(cmd);
                            }

                            // The control row links back to the operation through OperationId (the
                            // pk above) and OperationTableName, and starts with both business-rule
                            // flags false.
                            var ins2 = new InsertStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                            ins2.Columns.Add(new SetColumn("Id", DataType.String, $"{Guid.NewGuid()}@{tenantId}"));
                            ins2.Columns.Add(new SetColumn("TenantId", DataType.Int32, tenantId.Value));
                            ins2.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, currentTime));
                            ins2.Columns.Add(new SetColumn("OperationId", DataType.String, pk));
                            ins2.Columns.Add(new SetColumn("OperationTableName", DataType.String, "SgrOperacion"));
                            // The caller's data string is stored as the business rules identifier.
                            ins2.Columns.Add(new SetColumn("BusinessRulesIdentifier", DataType.String, data));
                            ins2.Columns.Add(new SetColumn("BusinessRules0", DataType.Boolean, false));
                            ins2.Columns.Add(new SetColumn("BusinessRules1", DataType.Boolean, false));
                            ins2.Columns.Add(new SetColumn("PersonId", DataType.Int64, person.Id));
                            // The person's company and branch are written only when positive; zero
                            // or negative values leave those columns out.
                            if (person.EmpresaTransId > 0)
                            {
                                ins2.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Int32, person.EmpresaTransId));
                            }
                            if (person.SucursalTransId > 0)
                            {
                                ins2.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Int32, person.SucursalTransId));
                            }
                            // The operation's company and branch come from the same model columns
                            // used for the operation row, so both rows agree.
                            ins2.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Int32, model["EmpresaTransaccionId"]));
                            if (model.HasColumn("SucursalTransaccionId"))
                            {
                                ins2.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Int32, model["SucursalTransaccionId"]));
                            }
                            // ExecutionId is left out when IsPresent reports no value.
                            if (executionId.IsPresent())
                            {
                                ins2.Columns.Add(new SetColumn("ExecutionId", DataType.String, executionId));
                            }
                            using (DbCommand cmd = sa.InsertCmdBuilder.BuildCommand(ins2))
                            {
                                Logger.WriteCommand(cmd, "Inserting business rules process control record...");
                                sa.ExecuteNonQuery(cmd);
                            }

                            // Committing before break ends the loop; once committed, nothing later
                            // in the attempt rolls it back.
                            sa.CommitTransaction();

                            break;
                        }
                        catch (ValidationException)
                        {
                            // Validation errors are neither retried nor logged here; the
                            // transaction is rolled back and the exception passes to the caller.
                            sa.RollbackTransaction();
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException e)
                        {
                            // A duplicated primary key is the only retried case. The attempt is
                            // rolled back and, while the budget remains, the loop starts a new
                            // transaction with new GUIDs.
                            sa.RollbackTransaction();
                            if (retryCounter == 0)
                            {
                                // On the last attempt the failure is logged with the class name
                                // and rethrown to the caller.
                                Logger.Error("Fallo en " + this.GetType().FullName + ".Upsert", e);
                                throw;
                            }
                            else
                            {
                                Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                            }
                        }
                        catch (DataAccessException e)
                        {
                            // Database failures other than a duplicated key are rolled back,
                            // logged and rethrown without retry.
                            sa.RollbackTransaction();
                            Logger.Error("Fallo en " + this.GetType().FullName + ".Upsert", e);
                            throw;
                        }
                        catch (Exception e)
                        {
                            // Any other exception is handled the same way, including
                            // NotSupportedException, which the outer catch then converts.
                            sa.RollbackTransaction();
                            Logger.Error("Fallo en " + this.GetType().FullName + ".Upsert", e);
                            throw;
                        }
                    } while (retryCounter > 0);
                }
                finally
                {
                    // Runs once after the loop ends, whether it ended by commit or by an
                    // exception.
                    sa.CloseConnection();
                }
            }
            catch (NotSupportedException e)
            {
                // NotSupportedException from creating the API or, after rollback and logging, from
                // inside an attempt reaches the caller as a ValidationException carrying the same
                // message.
                throw new ValidationException(e.Message);
            }
        }
    }
}
