/*
 * Inserts or updates one address row for a person in the People.Domicilio table of a tenant's SQL
 * Server database, using parameterized SELECTs and statement builders inside an explicit
 * transaction. Upsert first loads a tenant setting once per instance through
 * CacheServiceRequiredData, and that setting decides whether the person is found by identification
 * alone or also by EmpresaId. It then looks for an existing row matching person, street, number,
 * country and province. With no match it validates the country and province and inserts a new row;
 * a live match is updated with only the supplied columns, and a soft-deleted match is left
 * untouched. Duplicate primary key failures are retried, up to three attempts, on the same open
 * connection.
 */
using Abp.Dependency;
using Abp.Timing;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Registered as a transient dependency, so each resolution gets a fresh instance and the
    /// once-per-instance setting cache held in the fields below starts over for each one.
    /// </summary>
    public class DomicilioCaptureOnlyDataServices
        : DataServices,
        ITransientDependency
    {
        /// <summary>
        /// True until CacheServiceRequiredData has run once. It is cleared before the setting is
        /// read, so if that read throws, later calls on the same instance do not try again.
        /// </summary>
        private bool _cacheServiceRequiredData;
        /// <summary>
        /// When true, persons are looked up by identification and type across the whole tenant;
        /// when false, EmpresaId from the model is added to the lookup. Starts true and keeps that
        /// value if the tenant setting cannot be parsed as a boolean.
        /// </summary>
        private bool _spbe;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DomicilioCaptureOnlyDataServices()
        {
            // Resource source used by L(...) for the validation messages thrown in Upsert.
            LocalizationSourceName = "People";
            // Default used until CacheServiceRequiredData reads the tenant setting on the first
            // Upsert.
            _spbe = true;
            _cacheServiceRequiredData = true;
        }

        /// <summary>
        /// Recupera una vez los datos que necesita este servicio para operar.
        /// </summary>
        /// <param name="tenantId"></param>
        private void CacheServiceRequiredData(int tenantId)
        {
            // Only the first call on an instance reads the setting. Later calls return at once
            // whatever tenantId they pass, so an instance keeps the value read for the first
            // tenant it served.
            if (_cacheServiceRequiredData)
            {
                _cacheServiceRequiredData = false;

                // The setting is read inside its own unit of work switched to tenantId, so the
                // tenant-specific value is resolved; disposing the inner scope restores the
                // previous tenant.
                using (var unitOfWork = UnitOfWorkManager.Begin())
                {
                    using (var uow = UnitOfWorkManager.Current.SetTenantId(tenantId))
                    {
                        bool spbe;

                        // A missing setting counts as "true". A value that is present but not a
                        // valid boolean leaves _spbe unchanged. Example: "False" parses to false
                        // and switches lookups to the per-empresa form.
                        if (bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out spbe))
                        {
                            _spbe = spbe;
                        }

                        // Completes the outer unit of work before either scope is disposed;
                        // nothing is written here, so this only ends it normally.
                        unitOfWork.Complete();
                    }
                }
            }
        }

        /// <summary>
        /// Efectua una operación de actualización o inserción de registro de domicilio.
        /// </summary>
        /// <param name="tenantId">Tenant en el que se efectua la operación.</param>
        /// <param name="userId">Identificador del usuario que realiza la operación.</param>
        /// <param name="model">Detalle del modelo a procesar.</param>
        /// <param name="executionId">Identificador de la ejecución.</param>
        /// <param name="data">Datos correspondiente a la entidad que se encuentra vinculada con el detalle del registro.</param>
        public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            if (model is null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            ThrowHelper.EnsureTenantId(tenantId);

            // Must run before the person lookup, since it sets _spbe, which picks the lookup form.
            CacheServiceRequiredData(tenantId.Value);

            // One timestamp is used for the person's system modification time and for the row's
            // creation or modification time, so all writes of an attempt share it.
            var utcNow = Clock.Now.Truncate();

            // Decremented at the start of each attempt: 3 allows attempts with 2, 1 and 0 left,
            // and a duplicate key on the last attempt (0 left) is rethrown.
            var maxTries = 3;

            string identification;
            long identificationTypeId;
            int? empresaId;

            Person person;

            // These stay 0 and false unless the lookup finds a matching row; 0 selects the insert
            // branch.
            long domicilioId = 0L;
            bool domicilioDeleted = false;

            try
            {
                // Obtained and opened once; each retry reuses the connection and only begins a new
                // transaction.
                SqlServerApi sqlServerApi = GetSqlServerApi(tenantId);

                try
                {
                    sqlServerApi.OpenConnection();

                    do
                    {
                        maxTries--;

                        // Every exit from this attempt either commits this transaction or rolls it
                        // back in the handlers below.
                        sqlServerApi.BeginTransaction();

                        try
                        {
                            // A missing Identification is passed to the lookup as an empty string
                            // rather than null.
                            identification = model.GetValueOrDefault<string>("Identification") ?? "";
                            identificationTypeId = model.GetValueOrDefault<long>("IdentificationTypeId");

                            if (_spbe)
                            {
                                // Lookup across the whole tenant. A missing or soft-deleted person
                                // aborts with a validation error, which rolls back the
                                // transaction.
                                person = sqlServerApi.GetPerson(tenantId.Value, identification, identificationTypeId);

                                if (person is null || person.IsDeleted)
                                {
                                    throw new ValidationException(L("Domicilio.Val.Upsert.PersonNotFound.0", identificationTypeId, identification));
                                }
                            }
                            else
                            {
                                // EmpresaId may be null; it is passed as is to the per-empresa
                                // overload of GetPerson.
                                empresaId = model.GetValueOrDefault<int?>("EmpresaId");

                                person = sqlServerApi.GetPerson(tenantId.Value, identification, identificationTypeId, empresaId);

                                if (person is null || person.IsDeleted)
                                {
                                    // Unlike the tenant-wide branch, the message key and arguments
                                    // here include EmpresaId.
                                    throw new ValidationException(L("PersonActividad.Val.Upsert.PersonNotFound.1", identificationTypeId, identification, empresaId));
                                }
                            }

                            // Principal is false when the column is absent or false. The update
                            // branch checks HasColumn again, so an absent column does not
                            // overwrite the stored value.
                            var principal = model.HasColumn("Principal") && model.GetValueOrDefault<bool>("Principal");
                            // The integer is cast without a range check; a missing Tipo gives 0.
                            var tipo = (DomicilioType)model.GetValueOrDefault<int>("Tipo");
                            var calle = model.GetValueOrDefault<string>("Calle") ?? "";
                            var calleNumero = model.GetValueOrDefault<string>("CalleNumero") ?? "";
                            // Required: every query below uses paisId.Value, so a model without
                            // PaisId throws at the first query and is rolled back and logged by
                            // the general handler.
                            var paisId = model.GetValueOrDefault<long?>("PaisId");
                            // Zero, negative or missing ProvinciaId all become null. Example:
                            // ProvinciaId = 0 fails the > 0 test and yields null, so the IS NULL
                            // query below is used and no province is validated or inserted.
                            var provinciaId = model.GetValueOrDefault<long?>("ProvinciaId") > 0L ? model.GetValueOrDefault<long?>("ProvinciaId") : (long?)null;

                            // SQL equality never matches NULL, so a row without a province needs
                            // the separate IS NULL query in the else branch.
                            if (provinciaId.HasValue && provinciaId > 0L)
                            {
                                // Methodo 1: Domicilio con provincia especificada.
                                using (DbCommand command = sqlServerApi.CreateCommand(CommandType.Text, -1))
                                {
                                    command.CommandText =
                                    @"SELECT [Id], [IsDeleted] FROM [People].[Domicilio]
                                      WHERE [PersonId] = @p_PersonId
                                        AND [Calle] = @p_Calle
                                        AND [CalleNumero] = @p_CalleNumero
                                        AND [PaisId] = @p_PaisId
                                        AND [ProvinciaId] = @p_ProvinciaId
                                        AND [TenantId] = @p_TenantId";

                                    // Table: People.Domicilio
                                    command.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = person.Id });
                                    command.Parameters.Add(new SqlParameter("@p_Calle", SqlDbType.NVarChar) { Value = calle, Size = calle.Length });
                                    command.Parameters.Add(new SqlParameter("@p_CalleNumero", SqlDbType.NVarChar) { Value = calleNumero, Size = calleNumero.Length });
                                    command.Parameters.Add(new SqlParameter("@p_PaisId", SqlDbType.BigInt) { Value = paisId.Value });
                                    command.Parameters.Add(new SqlParameter("@p_ProvinciaId", SqlDbType.BigInt) { Value = provinciaId.Value });
                                    command.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });

                                    using (IDataReader domicilioRdr = sqlServerApi.ExecuteReader(command))
                                    {
                                        // Only the first matching row is read. Its Id and
                                        // IsDeleted decide between insert, update and ignore.
                                        if (domicilioRdr.Read())
                                        {
                                            domicilioId = domicilioRdr.GetInt64(0);
                                            domicilioDeleted = domicilioRdr.GetBoolean(1);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Métodoo 2: Domicilio sin provincia especificada.
                                using (DbCommand command = sqlServerApi.CreateCommand(CommandType.Text, -1))
                                {
                                    // Same match as the query above, but for rows stored without a
                                    // province.
                                    command.CommandText =
                                    @"SELECT [Id], [IsDeleted] FROM [People].[Domicilio]
                                      WHERE [PersonId] = @p_PersonId
                                        AND [Calle] = @p_Calle
                                        AND [CalleNumero] = @p_CalleNumero
                                        AND [PaisId] = @p_PaisId
                                        AND [ProvinciaId] IS NULL
                                        AND [TenantId] = @p_TenantId";

                                    // Table: People.Domicilio
                                    command.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = person.Id });
                                    command.Parameters.Add(new SqlParameter("@p_Calle", SqlDbType.NVarChar) { Value = calle, Size = calle.Length });
                                    command.Parameters.Add(new SqlParameter("@p_CalleNumero", SqlDbType.NVarChar) { Value = calleNumero, Size = calleNumero.Length });
                                    command.Parameters.Add(new SqlParameter("@p_PaisId", SqlDbType.BigInt) { Value = paisId.Value });
                                    command.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });

                                    using (IDataReader domicilioRdr = sqlServerApi.ExecuteReader(command))
                                    {
                                        if (domicilioRdr.Read())
                                        {
                                            domicilioId = domicilioRdr.GetInt64(0);
                                            domicilioDeleted = domicilioRdr.GetBoolean(1);
                                        }
                                    }
                                }
                            }

                            // Actualiza fecha última modificación de la persona.
                            sqlServerApi.SetPersonSystemLastModificationTime(person.Id, utcNow);

                            // The person's timestamp, set just above, is written in every branch,
                            // including when a deleted row is ignored, and it persists only if the
                            // transaction commits. No match was found here, so the country and
                            // province are checked and then a new row is inserted.
                            if (domicilioId == 0L)
                            {
                                #region Validations

                                using (DbCommand paisCommand = sqlServerApi.CreateCommand(CommandType.Text, -1))
                                {
                                    // The country must exist, belong to this tenant and not be
                                    // soft-deleted; each failure raises the same message.
                                    paisCommand.CommandText =
                                    @"SELECT [TenantId], [IsDeleted] FROM [Commons].[Pais]
                                      WHERE [Id] = @p_Id";

                                    paisCommand.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.BigInt) { Value = paisId.Value });

                                    using (IDataReader rdr = sqlServerApi.ExecuteReader(paisCommand))
                                    {
                                        if (rdr.Read())
                                        {
                                            if (rdr.GetInt32(0) != tenantId.Value)
                                            {
                                                throw new ValidationException(L("Domicilio.Val.Country.NotFound"));
                                            }
                                            else if (rdr.GetBoolean(1))
                                            {
                                                throw new ValidationException(L("Domicilio.Val.Country.NotFound"));
                                            }
                                        }
                                        else
                                        {
                                            throw new ValidationException(L("Domicilio.Val.Country.NotFound"));
                                        }
                                    }
                                }

                                // Province checks run only when a province was supplied. It must
                                // belong to the tenant, belong to the same country as paisId and
                                // not be deleted; each failure raises the same message.
                                if (provinciaId.HasValue && provinciaId > 0L)
                                {
                                    using (DbCommand provinciaCommand = sqlServerApi.CreateCommand(CommandType.Text, -1))
                                    {
                                        provinciaCommand.CommandText =
                                        @"SELECT [TenantId], [PaisId], [IsDeleted] FROM [Commons].[Provincia]
                                          WHERE [Id] = @p_Id";

                                        provinciaCommand.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.BigInt) { Value = provinciaId.Value });

                                        using (IDataReader rdr = sqlServerApi.ExecuteReader(provinciaCommand))
                                        {
                                            if (rdr.Read())
                                            {
                                                if (rdr.GetInt32(0) != tenantId.Value)
                                                {
                                                    throw new ValidationException(L("Domicilio.Val.State.Mismatch"));
                                                }
                                                else if (rdr.GetInt64(1) != paisId.Value)
                                                {
                                                    throw new ValidationException(L("Domicilio.Val.State.Mismatch"));
                                                }
                                                else if (rdr.GetBoolean(2))
                                                {
                                                    throw new ValidationException(L("Domicilio.Val.State.Mismatch"));
                                                }
                                            }
                                            else
                                            {
                                                throw new ValidationException(L("Domicilio.Val.State.Mismatch"));
                                            }
                                        }
                                    }
                                }

                                #endregion

                                // Match fields are always inserted. Optional text fields are added
                                // only when the model has the column, so absent ones are left out
                                // of the INSERT.
                                var insert = new InsertStatement(new DatabaseObject("People", "Domicilio"));

                                // Table: People.Domicilio
                                insert.Columns.Add(new SetColumn("PersonId", DataType.Id, person.Id));
                                insert.Columns.Add(new SetColumn("Calle", DataType.String, calle));
                                insert.Columns.Add(new SetColumn("CalleNumero", DataType.String, calleNumero));
                                if (model.HasColumn("Piso")) insert.Columns.Add(new SetColumn("Piso", DataType.String, model["Piso"]));
                                if (model.HasColumn("Departamento")) insert.Columns.Add(new SetColumn("Departamento", DataType.String, model["Departamento"]));
                                if (model.HasColumn("CodigoPostal")) insert.Columns.Add(new SetColumn("CodigoPostal", DataType.String, model["CodigoPostal"]));
                                insert.Columns.Add(new SetColumn("PaisId", DataType.Id, paisId.Value));
                                if (provinciaId.HasValue && provinciaId > 0L) insert.Columns.Add(new SetColumn("ProvinciaId", DataType.Id, provinciaId.Value));
                                if (model.HasColumn("Localidad")) insert.Columns.Add(new SetColumn("Localidad", DataType.String, model["Localidad"]));
                                if (model.HasColumn("Telefono")) insert.Columns.Add(new SetColumn("Telefono", DataType.String, model["Telefono"]));
                                // Principal, Tipo, RiskLevel and TripleFrontera are always
                                // written, falling back to false, 0, 0 and false when absent.
                                insert.Columns.Add(new SetColumn("Principal", DataType.Boolean, principal));
                                // Tipo is stored as the enum member's name; Enum.GetName returns
                                // null for an integer with no matching member.
                                insert.Columns.Add(new SetColumn("Tipo", DataType.String, Enum.GetName(typeof(DomicilioType), tipo)));
                                insert.Columns.Add(new SetColumn("RiskLevel", DataType.Int32, model.GetValueOrDefault<int>("RiskLevel")));
                                insert.Columns.Add(new SetColumn("TripleFrontera", DataType.Boolean, model.GetValueOrDefault<bool>("TripleFrontera")));
                                if (model.HasColumn("NIF")) insert.Columns.Add(new SetColumn("NIF", DataType.String, model["NIF"]));
                                if (model.HasColumn("NIFReference")) insert.Columns.Add(new SetColumn("NIFReference", DataType.String, model["NIFReference"]));
                                // AUD FIELDS
                                insert.Columns.Add(new SetColumn("TenantId", DataType.Int32, tenantId.Value));
                                insert.Columns.Add(new SetColumn("IsDeleted", DataType.Boolean, false));
                                insert.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, utcNow));
                                // userId.Value requires a user id; a null userId throws here and
                                // is handled by the general catch.
                                insert.Columns.Add(new SetColumn("CreatorUserId", DataType.Id, userId.Value));

                                // The builder turns the column list into a command, which is
                                // logged at Debug level before it runs.
                                using (DbCommand insertCommand = sqlServerApi.InsertCmdBuilder.BuildCommand(insert))
                                {
                                    LoggerCommandExtensions.WriteCommand(Logger, insertCommand, "Inserting domicilio...", Abp.Logging.LogSeverity.Debug);
                                    sqlServerApi.ExecuteNonQuery(insertCommand);
                                }
                            }
                            else
                            {
                                // A live row is updated; a soft-deleted row is left as is.
                                if (domicilioDeleted == false)
                                {
                                    // The match columns (Calle, CalleNumero, PaisId, ProvinciaId)
                                    // and PersonId are never updated, because they identify the
                                    // row; the other fields change only when the model supplies
                                    // them.
                                    var update = new UpdateStatement(new DatabaseObject("People", "Domicilio"));

                                    // Table: People.Domicilio
                                    if (model.HasColumn("Piso")) update.Columns.Add(new SetColumn("Piso", DataType.String, model["Piso"]));
                                    if (model.HasColumn("Departamento")) update.Columns.Add(new SetColumn("Departamento", DataType.String, model["Departamento"]));
                                    if (model.HasColumn("CodigoPostal")) update.Columns.Add(new SetColumn("CodigoPostal", DataType.String, model["CodigoPostal"]));
                                    if (model.HasColumn("Localidad")) update.Columns.Add(new SetColumn("Localidad", DataType.String, model["Localidad"]));
                                    if (model.HasColumn("Telefono")) update.Columns.Add(new SetColumn("Telefono", DataType.String, model["Telefono"]));
                                    if (model.HasColumn("Principal")) update.Columns.Add(new SetColumn("Principal", DataType.Boolean, principal));
                                    if (model.HasColumn("Tipo")) update.Columns.Add(new SetColumn("Tipo", DataType.String, Enum.GetName(typeof(DomicilioType), tipo)));
                                    if (model.HasColumn("RiskLevel")) update.Columns.Add(new SetColumn("RiskLevel", DataType.Int32, model.GetValueOrDefault<int>("RiskLevel")));
                                    if (model.HasColumn("TripleFrontera")) update.Columns.Add(new SetColumn("TripleFrontera", DataType.Boolean, model.GetValueOrDefault<bool>("TripleFrontera")));
                                    if (model.HasColumn("NIF")) update.Columns.Add(new SetColumn("NIF", DataType.String, model["NIF"]));
                                    if (model.HasColumn("NIFReference")) update.Columns.Add(new SetColumn("NIFReference", DataType.String, model["NIFReference"]));
                                    // AUD FIELDS
                                    update.Columns.Add(new SetColumn("LastModificationTime", DataType.DateTime, utcNow));
                                    update.Columns.Add(new SetColumn("LastModifierUserId", DataType.Id, userId.Value));

                                    // Where condition for data keys.
                                    update.WhereConditions.Add(
                                        new SearchCondition(
                                            new ValuePredicate(new PredicateColumn("Id", DataType.Id), ComparisonOperator.Equal, domicilioId))
                                        );

                                    // The WHERE condition on the Id found above limits the update
                                    // to that single row.
                                    using (DbCommand updateCommand = sqlServerApi.UpdateCmdBuilder.BuildCommand(update))
                                    {
                                        LoggerCommandExtensions.WriteCommand(Logger, updateCommand, "Updating domicilio...", Abp.Logging.LogSeverity.Debug);
                                        sqlServerApi.ExecuteNonQuery(updateCommand);
                                    }
                                }
                                else
                                {
                                    // Ignora el registro ya que esta marcado como eliminado (restoration is not supported).
                                }
                            }

                            // Commit then break: the loop ends only here or through a rethrown
                            // exception.
                            sqlServerApi.CommitTransaction();

                            break;
                        }
                        catch (ValidationException)
                        {
                            // Validation failures are rolled back and propagated without logging
                            // or retry.
                            sqlServerApi.RollbackTransaction();
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException domicilioIdEx)
                        {
                            // Rolled back before any retry, so the next attempt starts a fresh
                            // transaction and repeats the lookup.
                            sqlServerApi.RollbackTransaction();

                            // With no tries left the error is logged and rethrown; otherwise the
                            // loop continues while maxTries > 0.
                            if (maxTries == 0)
                            {
                                Logger.Error($"Fallo en {GetType().FullName}.Upsert", domicilioIdEx);

                                throw;
                            }
                            else
                            {
                                Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                            }
                        }
                        catch (DataAccessException dataAccessEx)
                        {
                            // Data access failures other than a duplicate key are logged and
                            // rethrown without retry.
                            sqlServerApi.RollbackTransaction();
                            Logger.Error($"Fallo en {GetType().FullName}.Upsert", dataAccessEx);
                            throw;
                        }
                        catch (Exception raiseEx)
                        {
                            // Any other exception, including NotSupportedException, is rolled
                            // back, logged and rethrown; the outer handler then converts
                            // NotSupportedException.
                            sqlServerApi.RollbackTransaction();
                            Logger.Error($"Fallo en {GetType().FullName}.Upsert", raiseEx);
                            throw;
                        }
                    }
                    while (maxTries > 0);
                }
                finally
                {
                    // Runs after a commit, a rethrow or exhausted retries, closing the connection
                    // that was opened once for all attempts.
                    sqlServerApi.CloseConnection();
                }
            }
            catch (NotSupportedException notSupEx)
            {
                // A NotSupportedException raised anywhere in the block, including in
                // GetSqlServerApi, is reported as a validation error carrying the same message.
                throw new ValidationException(notSupEx.Message);
            }
        }
    }
}
