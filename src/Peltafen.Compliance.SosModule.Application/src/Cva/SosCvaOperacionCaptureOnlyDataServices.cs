/*
 * Records one captured CVA operation for a tenant in a single SQL Server transaction. It resolves
 * the person, optionally advances the account's LastActivity, inserts a Sos.CvaOperacion row and
 * then a Sos.CaptureBusinessRulesProcessControl row that points back to it by id. Whether the
 * person lookup is limited to one empresa depends on a tenant setting, which is read on the first
 * Upsert and kept in instance fields. A duplicated primary key makes the whole unit run again with
 * fresh GUID ids, for at most three attempts. Validation and other failures roll back and rethrow,
 * and a NotSupportedException comes out as a ValidationException.
 */
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Timing;
using System;
using System.Collections.Generic;
using System.Data;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.SosModule.Cva
{
    /// <summary>
    /// Registered as a transient dependency, so each resolved instance keeps its own copy of the
    /// cached setting below, and it is read again for every new instance.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosCvaOperacionCaptureOnlyDataServices : DataServices, ITransientDependency
    {
        /// <summary>
        /// True until the first CacheServiceRequiredData call. It is cleared before the setting is
        /// read, so each instance makes that read at most once.
        /// </summary>
        private bool _cacheServiceRequiredData;
        /// <summary>
        /// When true, people are looked up across all empresas of the tenant. When false, the
        /// lookup is limited to the model's PersonEmpresaId. It starts as true.
        /// </summary>
        private bool _spbe;

        public SosCvaOperacionCaptureOnlyDataServices() : base()
        {
            // Source used by the L(...) calls that build the ValidationException messages.
            LocalizationSourceName = "Sos";
            _spbe = true;
            _cacheServiceRequiredData = true;
        }

        /// <summary>
        /// Reads "People.SharePeopleBetweenEmpresas" once per instance. A null value is treated as
        /// "true". A value that bool.TryParse rejects leaves _spbe as it was, so "False" sets it to
        /// false while "no" keeps the default of true.
        /// </summary>
        private void CacheServiceRequiredData(int tenantId)
        {
            if (_cacheServiceRequiredData)
            {
                _cacheServiceRequiredData = false;

                // The read runs in its own unit of work, with the tenant id set on the current
                // unit of work, so the lookup happens in that tenant's context before the SQL work
                // starts.
                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                    {
                        var value = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId);
                        if (bool.TryParse(value ?? "true", out var result))
                        {
                            _spbe = result;
                        }

                        uow.Complete();
                    }
                }
            }
        }

        /// <summary>
        /// Always creates new rows with freshly generated ids and never updates an existing
        /// CvaOperacion. The data argument is stored as BusinessRulesIdentifier, and executionId is
        /// stored only when present. The model must provide the columns read through its indexer,
        /// while the optional ones are checked with HasColumn.
        /// </summary>
        public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            if (model is null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // Must come before anything else, because every later step dereferences
            // tenantId.Value.
            ThrowHelper.EnsureTenantId(tenantId);

            // Has to run before the loop, because the branch that picks the person lookup reads
            // _spbe.
            CacheServiceRequiredData(tenantId.Value);

            // One timestamp for the whole call, so the person's modification time, the account's
            // LastActivity and both CreationTime columns all get the same value.
            var instant = Clock.Now.Truncate();
            // Total number of attempts. It is decremented at the top of each pass, so the values
            // seen in the catch are 2, 1 and then 0.
            var tries = 3;

            try
            {
                // The connection is opened once for all attempts, and each attempt gets its own
                // transaction. The finally below closes it whatever the outcome.
                var api = GetSqlServerApi(tenantId);
                try
                {
                    api.OpenConnection();

                    // Each pass repeats all the work, including the person and account lookups,
                    // inside a new transaction, because a rollback undoes everything the previous
                    // pass did.
                    do
                    {
                        tries--;
                        api.BeginTransaction();

                        try
                        {
                            // A missing identification is searched for as an empty string, not
                            // null.
                            var identification = model.GetValueOrDefault<string>("PersonIdentification") ?? "";
                            var identificationTypeId = model.GetValueOrDefault<long>("PersonIdentificationTypeId");
                            Person person = null;

                            // Shared mode passes null as the empresa to GetPerson. Both branches
                            // treat a soft-deleted person the same as a missing one.
                            if (_spbe)
                            {
                                person = api.GetPerson(tenantId.Value, identification, identificationTypeId, null, true);
                                if (person is null || person.IsDeleted)
                                    throw new ValidationException(L("Operacion.Val.Person.NotFound.0", identification, identificationTypeId));
                            }
                            else
                            {
                                var empresaId = model.GetValueOrDefault<int>("PersonEmpresaId");
                                person = api.GetPerson(tenantId.Value, identification, identificationTypeId, empresaId, true);
                                if (person is null || person.IsDeleted)
                                    throw new ValidationException(L("Operacion.Val.Person.NotFound.1", identification, identificationTypeId, empresaId));
                            }

                            // Runs inside the transaction, so this change is rolled back if a
                            // later insert fails.
                            api.SetPersonSystemLastModificationTime(person.Id, instant);



                            // The account is optional. A blank or missing CuentaNumero leaves
                            // cuentaId at 0, and the CuentaId column is then left out of the
                            // insert.
                            var numeroCuenta = model.GetValueOrDefault<string>("CuentaNumero");
                            var cuentaIsPresent = !string.IsNullOrWhiteSpace(numeroCuenta);
                            var cuentaId = (long)0;
                            if (cuentaIsPresent)
                            {
                                var tipoCuentaId = model.GetValueOrDefault<long>("CuentaTipoId");
                                var empresaId = model.GetValueOrDefault<int>("CuentaEmpresaId");
                                DateTime? lastActivity;

                                // A parameterized query matches on number, type, empresa and
                                // tenant. The NVarChar parameter size is set to the exact length
                                // of the number.
                                using (var cmd = api.CreateCommand(CommandType.Text, -1))
                                {
                                    cmd.CommandText =
@"SELECT [Id], [IsDeleted], [LastActivity] FROM [Sos].[Cuenta]
                                                   WHERE [NumeroCuenta] = @p_NumeroCuenta
                                                     AND [TipoCuentaId] = @p_TipoCuentaId
                                                     AND [EmpresaId] = @p_EmpresaId
                                                     AND [TenantId] = @p_TenantId";

                                    cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_NumeroCuenta", SqlDbType.NVarChar) { Value = numeroCuenta, Size = numeroCuenta.Length });
                                    cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TipoCuentaId", SqlDbType.BigInt) { Value = tipoCuentaId });
                                    cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_EmpresaId", SqlDbType.Int) { Value = empresaId });
                                    cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });

                                    using (var rdr = api.ExecuteReader(cmd))
                                    {
                                        // Only the first matching row is read. A soft-deleted
                                        // account raises the same NotFound message as an account
                                        // that does not exist.
                                        if (rdr.Read())
                                        {
                                            cuentaId = rdr.GetInt64(0);
                                            if (rdr.GetBoolean(1))
                                                throw new ValidationException(L("Operacion.Val.Cuenta.NotFound", numeroCuenta, tipoCuentaId, empresaId));
                                            lastActivity = rdr.IsDBNull(2) ? null : rdr.GetDateTime(2);
                                        }
                                        else
                                            throw new ValidationException(L("Operacion.Val.Cuenta.NotFound", numeroCuenta, tipoCuentaId, empresaId));
                                    }
                                }

                                // LastActivity only moves forward. For example, a stored value of
                                // 10:05 against an instant of 10:00 is left alone, as is a stored
                                // value equal to the instant, while a null or 09:59 is set to the
                                // instant.
                                if (lastActivity == null || lastActivity < instant)
                                {
                                    var uCmd = new UpdateStatement(new DatabaseObject("Sos", "Cuenta"));
                                    uCmd.Columns.Add(new SetColumn("LastActivity", DataType.DateTime, instant));
                                    uCmd.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn(CommonColumnNames.Id), ComparisonOperator.Equals, cuentaId)));

                                    using (var dbCmd = api.UpdateCmdBuilder.BuildCommand(uCmd))
                                    {
                                        Logger.WriteCommand(dbCmd, "Updating cuenta last activity...");
                                        api.ExecuteNonQuery(dbCmd);
                                    }
                                }
                            }




                            // The id is a new GUID followed by "@" and the tenant id, for example
                            // "<guid>@7". Because each attempt makes a new GUID, a retry after a
                            // duplicated key can succeed.
                            var cvaOperacionId = $"{Guid.NewGuid()}@{tenantId}";
                            var stmt1 = new InsertStatement(new DatabaseObject("Sos", "CvaOperacion"));
                            stmt1.Columns.Add(new SetColumn(Data.CommonColumnNames.Id, DataType.VariableString, cvaOperacionId));
                            stmt1.Columns.Add(new SetColumn(Data.CommonColumnNames.TenantId, DataType.Int, tenantId.Value));
                            stmt1.Columns.Add(new SetColumn(Data.CommonColumnNames.CreationTime, DataType.DateTime, instant));
                            // userId.Value throws if userId is null. That exception reaches the
                            // general catch, is logged and is rethrown after rollback.
                            stmt1.Columns.Add(new SetColumn(Data.CommonColumnNames.CreatorUserId, DataType.BigInt, userId.Value));
                            // These flag columns are written as 0 for every row this method
                            // inserts.
                            stmt1.Columns.Add(new SetColumn("EsManual", DataType.ByteBool, 0));
                            stmt1.Columns.Add(new SetColumn("Expansion", DataType.Int, 0));

                            stmt1.Columns.Add(new SetColumn("SkipBusinessRules0", DataType.ByteBool, 0));
                            stmt1.Columns.Add(new SetColumn("BusinessRules0", DataType.ByteBool, 0));
                            stmt1.Columns.Add(new SetColumn("BusinessRules1", DataType.ByteBool, 0));

                            // Values read with the model indexer are required. Guarded columns
                            // such as ProductoId are left out of the INSERT entirely when the
                            // model lacks them.
                            stmt1.Columns.Add(new SetColumn("OperacionNro", DataType.VariableString, model["OperacionNro"]));
                            stmt1.Columns.Add(new SetColumn("OperacionTipoId", DataType.BigInt, model["OperacionTipoId"]));
                            stmt1.Columns.Add(new SetColumn("FechaOperacion", DataType.DateTime, model["FechaOperacion"]));
                            stmt1.Columns.Add(new SetColumn("FechaInformacion", DataType.DateTime, model["FechaInformacion"]));

                            stmt1.Columns.Add(new SetColumn("PersonId", DataType.BigInt, person.Id));
                            if (cuentaId != 0)
                                stmt1.Columns.Add(new SetColumn("CuentaId", DataType.BigInt, cuentaId));

                            if (model.HasColumn("ProductoId"))
                                stmt1.Columns.Add(new SetColumn("ProductoId", DataType.BigInt, model["ProductoId"]));

                            if (model.HasColumn("OrigenFondosId"))
                                stmt1.Columns.Add(new SetColumn("OrigenFondosId", DataType.BigInt, model["OrigenFondosId"]));

                            stmt1.Columns.Add(new SetColumn("ModalidadPagoId", DataType.BigInt, model["ModalidadPagoId"]));

                            if (model.HasColumn("CanalOperacionId"))
                                stmt1.Columns.Add(new SetColumn("CanalOperacionId", DataType.BigInt, model["CanalOperacionId"]));

                            stmt1.Columns.Add(new SetColumn("MonedaOperacionId", DataType.BigInt, model["MonedaOperacionId"]));
                            stmt1.Columns.Add(new SetColumn("MontoMonedaOperacion", DataType.Decimal, model["MontoMonedaOperacion"]));
                            stmt1.Columns.Add(new SetColumn("MontoMonedaLocal", DataType.Decimal, model["MontoMonedaLocal"]));
                            // Coeficiente may be absent, because GetValueOrDefault is used here
                            // and not the indexer.
                            stmt1.Columns.Add(new SetColumn("Coeficiente", DataType.Double, model.GetValueOrDefault<double>("Coeficiente")));
                            stmt1.Columns.Add(new SetColumn("EmpresaTransaccionId", DataType.Int, model["EmpresaTransaccionId"]));

                            if (model.HasColumn("SucursalTransaccionId"))
                                stmt1.Columns.Add(new SetColumn("SucursalTransaccionId", DataType.Int, model["SucursalTransaccionId"]));

                            if (model.HasColumn("IdentificacionConcesionarioId"))
                                stmt1.Columns.Add(new SetColumn("IdentificacionConcesionarioId", DataType.BigInt, model["IdentificacionConcesionarioId"]));

                            if (model.HasColumn("ProvinciaConcesionarioId"))
                                stmt1.Columns.Add(new SetColumn("ProvinciaConcesionarioId", DataType.BigInt, model["ProvinciaConcesionarioId"]));

                            if (model.HasColumn("VehiculoTipoId"))
                                stmt1.Columns.Add(new SetColumn("VehiculoTipoId", DataType.BigInt, model["VehiculoTipoId"]));

                            if (model.HasColumn("VehiculoModelo"))
                                stmt1.Columns.Add(new SetColumn("VehiculoModelo", DataType.VariableString, model["VehiculoModelo"]));

                            if (model.HasColumn("VehiculoVersion"))
                                stmt1.Columns.Add(new SetColumn("VehiculoVersion", DataType.VariableString, model["VehiculoVersion"]));

                            if (model.HasColumn("Comentarios"))
                                stmt1.Columns.Add(new SetColumn("Comentarios", DataType.VariableString, model["Comentarios"]));

                            using (var dbCmd = api.InsertCmdBuilder.BuildCommand(stmt1))
                            {
                                Logger.WriteCommand(dbCmd, "Inserting operación CVA...");
                                api.ExecuteNonQuery(dbCmd);
                            }




                            // The reused variable now builds the control row. It links to the
                            // operation by cvaOperacionId together with the table name
                            // "CvaOperacion", and the shared transaction ensures that either both
                            // rows are committed or neither is.
                            stmt1 = new InsertStatement(new DatabaseObject("Sos", "CaptureBusinessRulesProcessControl"));
                            stmt1.Columns.Add(new SetColumn(Data.CommonColumnNames.Id, DataType.VariableString, $"{Guid.NewGuid()}@{tenantId}"));
                            stmt1.Columns.Add(new SetColumn(Data.CommonColumnNames.TenantId, DataType.Int, tenantId.Value));
                            stmt1.Columns.Add(new SetColumn(Data.CommonColumnNames.CreationTime, DataType.DateTime, instant));
                            stmt1.Columns.Add(new SetColumn("OperationId", DataType.VariableString, cvaOperacionId));
                            stmt1.Columns.Add(new SetColumn("OperationTableName", DataType.VariableString, "CvaOperacion"));
                            stmt1.Columns.Add(new SetColumn("BusinessRulesIdentifier", DataType.VariableString, data));
                            stmt1.Columns.Add(new SetColumn("BusinessRules0", DataType.ByteBool, 0));
                            stmt1.Columns.Add(new SetColumn("BusinessRules1", DataType.ByteBool, 0));
                            stmt1.Columns.Add(new SetColumn("PersonId", DataType.BigInt, person.Id));

                            // The person's own empresa and sucursal are written only when they are
                            // positive, so a value of 0 or below leaves the column out.
                            if (person.EmpresaTransId > 0)
                                stmt1.Columns.Add(new SetColumn("EmpresaPersonaId", DataType.Int, person.EmpresaTransId));

                            if (person.SucursalTransId > 0)
                                stmt1.Columns.Add(new SetColumn("SucursalPersonaId", DataType.Int, person.SucursalTransId));

                            // The operation's empresa and sucursal are copied from the same model
                            // fields used for EmpresaTransaccionId and SucursalTransaccionId
                            // above.
                            stmt1.Columns.Add(new SetColumn("EmpresaOperacionId", DataType.Int, model["EmpresaTransaccionId"]));

                            if (model.HasColumn("SucursalTransaccionId"))
                                stmt1.Columns.Add(new SetColumn("SucursalOperacionId", DataType.Int, model["SucursalTransaccionId"]));

                            if (executionId.IsPresent())
                                stmt1.Columns.Add(new SetColumn("ExecutionId", DataType.VariableString, executionId));

                            using (var dbCmd = api.InsertCmdBuilder.BuildCommand(stmt1))
                            {
                                Logger.WriteCommand(dbCmd, "Inserting business rules process control record...");
                                api.ExecuteNonQuery(dbCmd);
                            }

                            // Commit followed by break is the only successful way out of the loop.
                            // Without the break, a committed pass would run again while tries is
                            // still above 0.
                            api.CommitTransaction();
                            break;
                        }
                        catch (ValidationException)
                        {
                            // Validation errors are not retried, because re-running with the same
                            // model would fail in the same way.
                            api.RollbackTransaction();
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException ex)
                        {
                            api.RollbackTransaction();

                            // Trace: the first collision leaves tries at 2 and the second leaves
                            // it at 1, both of which log a warning and loop. A third collision
                            // leaves tries at 0, so the exception is logged as an error and
                            // rethrown.
                            if (tries == 0)
                            {
                                Logger.Error($"Fallo en {GetType().FullName}.{nameof(Upsert)}", ex);
                                throw;
                            }
                            else
                            {
                                Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                            }
                        }
                        catch (DataAccessException ex)
                        {
                            // Data access failures other than duplicated keys are rolled back,
                            // logged and rethrown without a retry.
                            api.RollbackTransaction();
                            Logger.Error($"Fallo en {GetType().FullName}.{nameof(Upsert)}", ex);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Catches everything else, including a null userId, so the transaction
                            // is always rolled back before the exception leaves the loop.
                            api.RollbackTransaction();
                            Logger.Error($"Fallo en {GetType().FullName}.{nameof(Upsert)}", ex);
                            throw;
                        }
                    }
                    while (tries > 0);
                }
                finally
                {
                    // Runs on success, after a rethrow, and after the retries are used up.
                    api.CloseConnection();
                }
            }
            catch (NotSupportedException ex)
            {
                // A NotSupportedException from anywhere in the block, connection setup included,
                // is passed to callers as a ValidationException that keeps the same message.
                throw new ValidationException(ex.Message);
            }
        }
    }
}
