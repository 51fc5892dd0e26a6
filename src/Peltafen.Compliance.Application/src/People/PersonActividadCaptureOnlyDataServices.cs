/*
 * Inserts or updates one person-to-activity link inside a SQL Server transaction, with up to three
 * attempts when a duplicate primary key is hit. Upsert first reads the tenant's people-sharing
 * setting once per instance. It finds the person by identification, adding the company to the
 * lookup when people are not shared. It then looks up any existing PersonActividad row for that
 * person, activity and tenant. It inserts a new row, or changes only Principal on a live row whose
 * flag differs. Validation failures roll back and are rethrown unlogged. Other failures roll back,
 * are logged and rethrown. The connection is always closed.
 */
using System;
using System.Data;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Timing;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.People
{
    public class PersonActividadCaptureOnlyDataServices : DataServices, ITransientDependency
    {
        /// <summary>
        /// True until CacheServiceRequiredData has run once, so the setting is read only on the
        /// first Upsert of this instance.
        /// </summary>
        bool _cacheServiceRequiredData;
        /// <summary>
        /// Defaults to true (people shared between companies). It keeps that value if the setting
        /// cannot be parsed.
        /// </summary>
        bool _spbe;

        public PersonActividadCaptureOnlyDataServices()
        {
            LocalizationSourceName = "People";
            _spbe = true;
            _cacheServiceRequiredData = true;
        }

        void CacheServiceRequiredData(int tenantId)
        {
            if (_cacheServiceRequiredData)
            {
                // The flag is cleared before the read, so a failed read is not retried on later
                // calls and _spbe stays true.
                _cacheServiceRequiredData = false;

                // The setting is read in its own unit of work scoped to the given tenant, separate
                // from the SQL connection used by Upsert.
                using (var uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    string setting;

                    setting = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true";
                    if (bool.TryParse(setting, out var p)) _spbe = p;

                    uow.Complete();
                }
            }
        }

        public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            if (model is null) throw new ArgumentNullException(nameof(model));

            ThrowHelper.EnsureTenantId(tenantId);
            // Must run before the person lookup below, which branches on _spbe.
            CacheServiceRequiredData(tenantId.Value);

            var now = Clock.Now.Truncate();
            // Counts attempts. It drops to 2, 1 and 0 at the start of each pass. A third
            // duplicate-key failure sees 0 and rethrows, so at most three tries happen.
            var tryCount = 3;

            try
            {
                var sqlServerApi = GetSqlServerApi(tenantId);
                try
                {
                    sqlServerApi.OpenConnection();

                    do
                    {
                        tryCount--;

                        sqlServerApi.BeginTransaction();

                        try
                        {
                            var identification = model.GetValueOrDefault<string>(nameof(Person.Identification));
                            var identificationTypeId = model.GetValueOrDefault<long>(nameof(Person.IdentificationTypeId));
                            Person person;

                            if (_spbe)
                            {
                                // With shared people, identification type plus identification is
                                // enough to find the person. A missing or soft-deleted person
                                // aborts with a validation error.
                                person = sqlServerApi.GetPerson(tenantId.Value, identification, identificationTypeId);
                                if (person is null || person.IsDeleted)
                                {
                                    throw new ValidationException(L("PersonActividad.Val.Upsert.PersonNotFound.0", identificationTypeId, identification));
                                }
                            }
                            else
                            {
                                // Without sharing, the company from the model narrows the lookup,
                                // and it is included in the error message.
                                var empresaId = model.GetValueOrDefault<int?>(nameof(Person.EmpresaId));
                                person = sqlServerApi.GetPerson(tenantId.Value, identification, identificationTypeId, empresaId);
                                if (person is null || person.IsDeleted)
                                {
                                    throw new ValidationException(L("PersonActividad.Val.Upsert.PersonNotFound.1", identificationTypeId, identification, empresaId));
                                }
                            }
                            var actividadId = model.GetValueOrDefault<long>(nameof(PersonActividad.ActividadId));
                            // An absent Principal column is treated as false, so a new link is not
                            // principal unless the input says so.
                            var principal = model.HasColumn(nameof(PersonActividad.Principal)) ? model.GetValueOrDefault<bool>(nameof(PersonActividad.Principal)) : false;

                            // Id 0 stands for "no row found". The reader fills these values only
                            // when a matching row exists, soft-deleted ones included.
                            long id = 0;
                            bool currPrincipal = false, isDeleted = false;

                            using (var cmd = sqlServerApi.CreateCommand(CommandType.Text, -1))
                            {
                                cmd.CommandText = @"SELECT [Id], [Principal], [IsDeleted] FROM [People].[PersonActividad]
                                                   WHERE [PersonId] = @p_PersonId
                                                     AND [ActividadId] = @p_ActividadId
                                                     AND [TenantId] = @p_TenantId";
                                cmd.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = person.Id });
                                cmd.Parameters.Add(new SqlParameter("@p_ActividadId", SqlDbType.BigInt) { Value = actividadId });
                                cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });
                                using (var reader = sqlServerApi.ExecuteReader(cmd))
                                {
                                    if (reader.Read())
                                    {
                                        id = reader.GetInt64(0);
                                        currPrincipal = reader.GetBoolean(1);
                                        isDeleted = reader.GetBoolean(2);
                                    }
                                }
                            }

                            // The person's modification time is stamped on every successful pass,
                            // even when the link needs no change.
                            sqlServerApi.SetPersonSystemLastModificationTime(person.Id, now);

                            // Inserting only when no row exists, deleted or not, means a
                            // soft-deleted link is never recreated or revived here.
                            if (id == 0)
                            {
                                var insert = new InsertStatement(new DatabaseObject("People", "PersonActividad"));
                                insert.Columns.Add(new SetColumn("PersonId", DataType.BigInt, person.Id));
                                insert.Columns.Add(new SetColumn("ActividadId", DataType.BigInt, actividadId));
                                insert.Columns.Add(new SetColumn("Principal", DataType.Bit, principal ? 1 : 0));
                                insert.Columns.Add(new SetColumn(nameof(PersonActividad.TenantId), DataType.Int, tenantId.Value));
                                insert.Columns.Add(new SetColumn(nameof(PersonActividad.IsDeleted), DataType.Bit, 0));
                                insert.Columns.Add(new SetColumn(nameof(PersonActividad.CreationTime), DataType.DateTime, now));
                                // This path needs userId to have a value; a null userId throws
                                // here, which the general handler rolls back and logs.
                                insert.Columns.Add(new SetColumn(nameof(PersonActividad.CreatorUserId), DataType.BigInt, userId!.Value));
                                using (var cmd = sqlServerApi.InsertCmdBuilder.BuildCommand(insert))
                                {
                                    Logger.WriteCommand(cmd, "Inserting person actividad...");
                                    sqlServerApi.ExecuteNonQuery(cmd);
                                }
                            }
                            else if(!isDeleted && currPrincipal != principal)
                            {
                                var update = new UpdateStatement(new DatabaseObject("People", "PersonActividad"));
                                update.Columns.Add(new SetColumn("Principal", DataType.Bit, principal ? 1 : 0));
                                update.WhereConditions.Add
                                (
                                    new SearchCondition
                                    (
                                        new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.Equal, id, true, false)
                                    )
                                );
                                using (var cmd = sqlServerApi.UpdateCmdBuilder.BuildCommand(update))
                                {
                                    Logger.WriteCommand(cmd, "Updating domicilio...");
                                    sqlServerApi.ExecuteNonQuery(cmd);
                                }
                            }

                            sqlServerApi.CommitTransaction();
                            // Success leaves the retry loop right away.
                            break;
                        }
                        catch (ValidationException)
                        {
                            sqlServerApi.RollbackTransaction();
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException ex)
                        {
                            sqlServerApi.RollbackTransaction();
                            if (tryCount == 0)
                            {
                                Logger.Error("Fallo en " + GetType().FullName + ".Upsert", ex);
                                throw;
                            }
                            Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                        }
                        catch (DataAccessException ex)
                        {
                            sqlServerApi.RollbackTransaction();
                            Logger.Error("Fallo en " + GetType().FullName + ".Upsert", ex);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            sqlServerApi.RollbackTransaction();
                            Logger.Error("Fallo en " + GetType().FullName + ".Upsert", ex);
                            throw;
                        }
                    } while (tryCount > 0);
                }
                finally
                {
                    // Runs whether the loop commits or throws.
                    sqlServerApi.CloseConnection();
                }
            }
            catch (NotSupportedException notSupportedException)
            {
                throw new ValidationException(notSupportedException.Message);
            }
        }
    }
}
