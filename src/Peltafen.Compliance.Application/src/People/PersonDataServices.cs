using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Timing;
using System;
using System.Data.Common;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Runs only on the tenant side, and every public entry point requires a tenant id before it
    /// touches data.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class PersonDataServices : DataServices, ITransientDependency
    {
        /// <summary>
        /// Starts true so the share setting is read once per instance, on the first Upsert call,
        /// and never again.
        /// </summary>
        private bool _cacheServiceRequiredData;
        /// <summary>
        /// Caches the tenant setting that decides whether a person is unique per tenant (true) or
        /// per tenant and EmpresaId (false).
        /// </summary>
        private bool _spbe;

        public PersonDataServices()
        {
            LocalizationSourceName = "People";

            // Defaults to sharing people between empresas, the same default used when the setting
            // is absent or not a valid boolean.
            _spbe = true;
            _cacheServiceRequiredData = true;
        }

        /// <summary>
        /// Reads the share setting inside its own unit of work scoped to the given tenant, so the
        /// tenant filter applies to the lookup.
        /// </summary>
        private void CacheServiceRequiredData(int tenantId)
        {
            if (_cacheServiceRequiredData)
            {
                // The flag is cleared before the read, so if the read throws, later calls keep the
                // default instead of retrying the lookup.
                _cacheServiceRequiredData = false;

                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                    {
                        string value;

                        // A missing setting counts as "true"; a value that fails to parse leaves
                        // _spbe unchanged.
                        value = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true";
                        if (Boolean.TryParse(value, out bool shareBetweenEmpresas))
                        {
                            _spbe = shareBetweenEmpresas;
                        }

                        uow.Complete();
                    }
                }
            }
        }

        /// <summary>
        /// Inserts or updates a single person keyed by identification and type (plus EmpresaId when
        /// people are not shared), retrying up to three times on duplicate-key clashes.
        /// </summary>
        public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            // *** NOTE ***
            // This method is OPTIONAL and is being provided as an example in which you can control the logic
            // for inserting or updating a record as you need.
            //
            // With most syncronized repositories, it's possible to use the 'Upsert' implementation available
            // in 'DataServices' (the type this one inherits from), so there's no need to implement this method.
            //
            // The logic implemented in this method could be defined within other Method like 'Save' for instance.
            // The models received in all three methods are identical so the implementer has the freedom to define
            // the dynamic behaviors or reactions for each possible operation.

            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // Guarantees tenantId.Value is safe to read below.
            ThrowHelper.EnsureTenantId(tenantId);

            // This must run before the loop, since _spbe decides both the lookup key and whether
            // EmpresaId is written.
            CacheServiceRequiredData(tenantId.Value);

            // One timestamp is taken for all attempts, so a retried insert or update records the
            // same creation or modification time.
            var ts = Clock.Now.Truncate();
            // This is the total number of attempts, not extra ones: it is decremented at the start
            // of each pass, so 3 gives attempts at 3→2, 2→1 and 1→0.
            var retries = 3;

            try
            {
                var api = GetSqlServerApi(tenantId);
                try
                {
                    api.OpenConnection();

                    do
                    {
                        // Decrementing first lets the duplicate-key handler see 0 on the last
                        // attempt and rethrow instead of looping.
                        retries--;
                        api.BeginTransaction();

                        try
                        {
                            Person person;
                            var identification = model.GetValueOrDefault<string>("Identification");
                            var identificationTypeId = model.GetValueOrDefault<long>("IdentificationTypeId");
                            int? empresaId = null;

                            if (_spbe)
                            {
                                person = api.GetPerson(tenantId.Value, identification, identificationTypeId);
                            }
                            else
                            {
                                // Read only in per-empresa mode; null is passed through as the
                                // lookup key and also as the inserted EmpresaId.
                                empresaId = model.GetValueOrDefault<int?>("EmpresaId");
                                person = api.GetPerson(tenantId.Value, identification, identificationTypeId, empresaId);
                            }

                            // When a parallel insert of the same key wins the race, this insert
                            // throws DuplicatedPrimaryKeyException, and the retry then finds the
                            // row and takes the update branch.
                            if (person == null)
                            {
                                // Here we're going to use the raw API for building queries and executing commands.
                                // This is far from a user-friendly API but at least we'll query, insert and raise
                                // a 'ubique index' error in case that we're executing this process in parallel with
                                // another thread that is trying to conduct the same operation.
                                //
                                // NOTE: in a real implementation all these APIs should be exposed with a friendlier
                                // version exposed in '*Extensions' types.

                                var statement = new InsertStatement(new DatabaseObject("People", "Person"));

                                statement.Columns.Add(new SetColumn("Identification", DataType.VarChar, identification));
                                statement.Columns.Add(new SetColumn("IdentificationTypeId", DataType.BigInt, identificationTypeId));
                                // Per-empresa mode stores EmpresaId so the same identification can
                                // exist once for each empresa.
                                if (!_spbe)
                                {
                                    statement.Columns.Add(new SetColumn("EmpresaId", DataType.Int, empresaId));
                                }
                                statement.Columns.Add(new SetColumn("Name", DataType.VarChar, model["Name"]));
                                statement.Columns.Add(new SetColumn("PersonType", DataType.ByteType, model["PersonType"]));
                                // These optional columns are only written when the incoming model
                                // carries them, so values absent from the import never overwrite
                                // with null.
                                if (model.HasColumn("IdTributaria"))
                                {
                                    statement.Columns.Add(new SetColumn("IdTributaria", DataType.VarChar, model["IdTributaria"]));
                                }
                                if (model.HasColumn("EmpresaTransId"))
                                {
                                    statement.Columns.Add(new SetColumn("EmpresaTransId", DataType.Int, model["EmpresaTransId"]));
                                }
                                if (model.HasColumn("SucursalTransId"))
                                {
                                    statement.Columns.Add(new SetColumn("SucursalTransId", DataType.Int, model["SucursalTransId"]));
                                }
                                statement.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId.Value));
                                statement.Columns.Add(new SetColumn("IsDeleted", DataType.Boolean, 0));
                                statement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime, ts));
                                // userId is assumed non-null here; a null userId throws
                                // InvalidOperationException, which the general handler rolls back,
                                // logs and rethrows.
                                statement.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, userId.Value));

                                using (var command = api.InsertCmdBuilder.BuildCommand(statement))
                                {
                                    Logger.WriteCommand(command, "Inserting person...");
                                    api.ExecuteNonQuery(command);
                                }
                            }
                            else if (person.IsDeleted == false)
                            {
                                // Similar thing happens in the following format:
                                var statement = new UpdateStatement(new DatabaseObject("People", "Person"));

                                statement.Columns.Add(new SetColumn("Name", DataType.VarChar, model["Name"]));
                                statement.Columns.Add(new SetColumn("PersonType", DataType.ByteType, model["PersonType"]));
                                if (model.HasColumn("IdTributaria"))
                                {
                                    statement.Columns.Add(new SetColumn("IdTributaria", DataType.VarChar, model["IdTributaria"]));
                                }
                                if (model.HasColumn("EmpresaTransId"))
                                {
                                    statement.Columns.Add(new SetColumn("EmpresaTransId", DataType.Int, model["EmpresaTransId"]));
                                }
                                if (model.HasColumn("SucursalTransId"))
                                {
                                    statement.Columns.Add(new SetColumn("SucursalTransId", DataType.Int, model["SucursalTransId"]));
                                }
                                statement.Columns.Add(new SetColumn("LastModificationTime", DataType.DateTime, ts));
                                statement.Columns.Add(new SetColumn("LastModifierUserId", DataType.BigInt, userId.Value));
                                statement.WhereConditions.Add(
                                    new SearchCondition(
                                        new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.Equals, person.Id)));

                                using (var command = api.UpdateCmdBuilder.BuildCommand(statement))
                                {
                                    Logger.WriteCommand(command, "Updating person...");
                                    api.ExecuteNonQuery(command);
                                }
                            }

                            // Reaching this point ends the loop; every exception path either
                            // rethrows or rolls back before the next attempt.
                            api.CommitTransaction();
                            break;
                        }
                        catch (ValidationException)
                        {
                            // The rollback support is handy for cases in which the transactions
                            // support was activated by the implementer.
                            api.RollbackTransaction();
                            // Validation failures are never retried.
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException ex)
                        {
                            api.RollbackTransaction();
                            // Retries stay silent until the attempts run out; only the final
                            // failure is logged as an error and propagated.
                            if (retries == 0)
                            {
                                Logger.Error($"Fallo en {GetType().FullName}.Upsert", ex);
                                throw;
                            }
                            Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                        }
                        catch (DataAccessException ex)
                        {
                            api.RollbackTransaction();
                            Logger.Error($"Fallo en {GetType().FullName}.Upsert", ex);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            api.RollbackTransaction();
                            Logger.Error($"Fallo en {GetType().FullName}.Upsert", ex);
                            throw;
                        }
                    }
                    while (retries > 0);
                }
                finally
                {
                    // The connection closes after the whole retry loop, whether it succeeded or
                    // threw.
                    api.CloseConnection();
                }
            }
            catch (NotSupportedException ex)
            {
                // NOTE: This is a remainder about the EXPORT side of services.
                // This kind of transformations (`DataAccessException`, `ValidationException`, etc)
                // are critical to provide end-users with a well documented error definition so, in
                // the case of consuming services syncronized with a 'shadow'
                throw new ValidationException(ex.Message);
            }
        }
    }
}
