/*
 * Inserts or updates a supplier together with the person row it hangs from, in one SQL Server
 * transaction per attempt. Upsert first loads per-instance settings through
 * CacheServiceRequiredData. It then checks an optional branch against its company and tenant, and
 * looks up the person by identification to choose between inserting person and supplier, updating
 * both, or inserting only the supplier. The four Build methods turn the incoming model into
 * statement objects that the api's command builders render, sharing one timestamp and the cached
 * dynamic form configuration. A duplicate primary key rolls back and repeats the whole pass up to
 * three times, while other failures roll back and propagate.
 */
#nullable disable
using System;
using System.Data;
using System.Data.Common;
using Abp;
using Abp.Dependency;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Timing;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Suppliers;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Provides services for supplier registration.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SupplierDataServices : DataServices, ITransientDependency
    {
        /// <summary>
        /// Set to true by the constructor and cleared by the first CacheServiceRequiredData call.
        /// While it is true, the tenant setting and form configuration have not been loaded for
        /// this instance.
        /// </summary>
        bool _cacheServiceRequiredData;
        /// <summary>
        /// Whether people are shared between empresas. It chooses both how GetPerson matches a
        /// person and whether the person insert writes EmpresaId, so lookup and insert follow the
        /// same rule.
        /// </summary>
        bool _spbe;
        /// <summary>
        /// Dynamic form configuration for the People.Customer key, loaded once and then passed to
        /// every MergeDynamicFormData call in both the supplier insert and update. It may stay null
        /// when the tenant has none.
        /// </summary>
        DynamicFormConfigDto _dynFormConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="SupplierDataServices"/> class.
        /// </summary>
        public SupplierDataServices()
        {
            // Localization source used by the L(...) calls that build validation messages in
            // Upsert.
            LocalizationSourceName = "People";
            _spbe = true;
            _dynFormConfig = null;
            _cacheServiceRequiredData = true;
        }

        /// <summary>
        /// Runs its body only on the first call for this instance. The flag is cleared before the
        /// work, so a failure inside is not retried on later calls and the defaults from the
        /// constructor stay in effect.
        /// </summary>
        void CacheServiceRequiredData(int tenantId)
        {
            // Whatever is loaded here comes from the tenant of the first call and is reused by
            // later calls on the same instance, even if they pass a different tenantId.
            if (_cacheServiceRequiredData)
            {
                _cacheServiceRequiredData = false;

                // A unit of work of its own with the tenant set explicitly, so the setting read,
                // the form configuration read and SetInUse all run under the given tenant.
                using (var uow = UnitOfWorkManager.Begin())
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    // A missing setting counts as "true". A value that does not parse leaves _spbe
                    // at its constructor default, also true, so people are shared between empresas
                    // unless the setting says otherwise.
                    if (bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out var spbe))
                    {
                        _spbe = spbe;
                    }

                    // The People.Customer key is read here, and the same key is marked as in use
                    // below.
                    _dynFormConfig = DynamicFormHelpers.GetConfiguration(tenantId, "People.Customer");

                    // The form configuration is flagged as in use the first time this service
                    // reads it. A tenant with no configuration leaves _dynFormConfig null, and
                    // that null is later passed to the merge.
                    if (_dynFormConfig is not null && !_dynFormConfig.IsInUse)
                    {
                        DynamicFormHelpers.SetInUse(tenantId, "People.Customer");
                    }

                    // Completing the unit of work is what persists the SetInUse change. Without
                    // it, that change is not committed.
                    uow.Complete();
                }
            }
        }

        /// <inheritdoc/>
        public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
        {
            // A null model is rejected before any tenant check, settings load or database work.
            if (model is null)
                throw new ArgumentNullException(nameof(model));

            // Runs before tenantId.Value is read in the next line and in the rest of Upsert.
            ThrowHelper.EnsureTenantId(tenantId);
            // Must run before any statement is built, because GetPerson's choice of overload and
            // both supplier builders read _spbe and _dynFormConfig.
            CacheServiceRequiredData(tenantId.Value);

            // One truncated timestamp is computed once and used for every row written in this
            // call, including retries. Person and supplier therefore carry identical creation or
            // modification times.
            var timestamp = Clock.Now.Truncate();
            // Sets the total number of attempts. The counter drops at the start of each pass: the
            // first pass makes it 2, the third makes it 0. A duplicate-key failure on that third
            // pass is rethrown.
            var retriesCount = 3;
            // Declared outside the loop so every pass and the catch blocks share them. idn, idt
            // and pty are assigned on each pass before use.
            string idn;
            long idt;
            // Stays null while people are shared, and the person insert only writes EmpresaId when
            // they are not, so this null is never stored in that case.
            int? emp = null;
            PersonType pty;
            Person person;
            // Zero marks that no supplier row has been read for the person; the check after the
            // lookup relies on it.
            long supplierId = 0;
            bool supplierIsDeleted = false;
            string currentJson = null;

            try
            {
                // Obtained outside the inner try, so a failure here does not reach
                // CloseConnection. A NotSupportedException from it is still converted by the outer
                // handler.
                var api = GetSqlServerApi(tenantId);

                try
                {
                    // One connection serves every attempt, and each attempt starts its own
                    // transaction on it.
                    api.OpenConnection();

                    do
                    {
                        retriesCount--;
                        // A new transaction per pass, ended either by the commit or by the
                        // rollback in one of the handlers below.
                        api.BeginTransaction();

                        // A branch may only be given together with its company. The branch row
                        // must belong to the current tenant and to the stated EmpresaTransId,
                        // otherwise the upsert fails before any write.
                        if (model.HasColumn(nameof(Supplier.SucursalTransId)))
                        {
                            // Example: a model with SucursalTransId 7 but no EmpresaTransId column
                            // fails here with the localized message, before the branch table is
                            // queried.
                            if (!model.HasColumn(nameof(Supplier.EmpresaTransId)))
                            {
                                throw new ValidationException(L("Supplier.Val.MissingEmpresaTransForSucursalTrans"));
                            }

                            // Both ids are read with GetValueOrDefault<int>. The query below
                            // compares the stored EmpresaId of the branch against this
                            // EmpresaTransId.
                            var empresaTransId = model.GetValueOrDefault<int>(nameof(Supplier.EmpresaTransId));
                            var sucursalTransId = model.GetValueOrDefault<int>(nameof(Supplier.SucursalTransId));

                            using (var cmd = api.CreateCommand(System.Data.CommandType.Text))
                            {
                                // Parameterised by the branch id. The reader returns the owning
                                // tenant in column 0 and the owning company in column 1.
                                cmd.CommandText = "SELECT [TenantId], [EmpresaId] FROM [Commons].[Sucursal] WHERE [Id] = @p_Id";
                                cmd.Parameters.Add(new SqlParameter("@p_Id", System.Data.SqlDbType.Int) { Value = sucursalTransId });

                                // The reader is disposed when the enclosing using block ends,
                                // before the person lookup issues its own commands on the same
                                // connection.
                                using var r = api.ExecuteReader(cmd);

                                // Example: branch 7 stored with TenantId 3 and EmpresaId 12 passes
                                // only for tenant 3 with EmpresaTransId 12. EmpresaTransId 11
                                // fails with the mismatch message, and tenant 4 fails as an
                                // invalid code.
                                if (r.Read())
                                {
                                    // A branch from another tenant gets the same message as a
                                    // branch that does not exist.
                                    if (r.GetInt32(0) != tenantId)
                                        throw new ValidationException($"Invalid SucursalTransId code: {sucursalTransId}.");

                                    if (r.GetInt32(1) != empresaTransId)
                                        throw new ValidationException(L("Customer.Val.EmpresaAndSucursalMismatch"));
                                }
                                else throw new ValidationException($"Invalid SucursalTransId code: {sucursalTransId}.");
                            }
                        }

                        // Everything from the person lookup to the commit is covered by the
                        // handlers below. The branch check above lies outside this try, so its
                        // ValidationException does not pass through them and goes straight to the
                        // finally that closes the connection.
                        try
                        {
                            // Identification and its type are the lookup key for the person, and
                            // the same values are written on a new person row.
                            idn = model.GetValueOrDefault<string>(nameof(Supplier.Identification));
                            idt = model.GetValueOrDefault<long>(nameof(Supplier.IdentificationTypeId));

                            #region SPBE?
                            // When people are shared, the person is matched by identification and
                            // type only. Otherwise EmpresaId from the model also narrows the
                            // match, and the same value is stored on a newly inserted person.
                            if (_spbe)
                            {
                                person = api.GetPerson(tenantId.Value, idn, idt);
                            }
                            else
                            {
                                // Read as a nullable int, so a model without EmpresaId yields
                                // null, and that null is used both in the match and on a new
                                // person.
                                emp = model.GetValueOrDefault<int?>(nameof(Customer.EmpresaId));

                                person = api.GetPerson(tenantId.Value, idn, idt, emp);
                            }
                            #endregion

                            // The model value is read as a byte and cast to PersonType. It decides
                            // below whether the split name columns are filled or cleared.
                            pty = (PersonType)model.GetValueOrDefault<byte>(nameof(Person.PersonType));

                            // Three outcomes follow. With no person, person and supplier are
                            // inserted. A live person is updated and its supplier inserted or
                            // updated. A soft-deleted person leaves every row untouched.
                            if (person is null)
                            {
                                #region Insert sentence

                                // The person must be inserted first, because the supplier row
                                // needs the generated person id.
                                long personId = 0;

                                // The person statement carries an autonumeric column, which is how
                                // ExecuteNonQueryAndGetId hands back the new key used for the
                                // supplier.
                                using (var cmd = api.InsertCmdBuilder.BuildCommand(BuildPersonInsertStatement(model, tenantId, userId, _spbe, timestamp, idn, idt, emp)))
                                {
                                    Logger.WriteCommand(cmd, "Inserting person...");
                                    personId = api.ExecuteNonQueryAndGetId<long>(cmd);
                                }

                                // Both inserts belong to the same transaction, so a failure on the
                                // supplier row also undoes the person row once the handler rolls
                                // back.
                                using (var cmd = api.InsertCmdBuilder.BuildCommand(BuildSupplierInsertStatement(model, tenantId, userId, timestamp, pty, personId)))
                                {
                                    Logger.WriteCommand(cmd, "Inserting supplier...");

                                    api.ExecuteNonQuery(cmd);
                                }

                                #endregion
                            }
                            else
                            {
                                // For a soft-deleted person no row is written, and the transaction
                                // still commits.
                                if (!person.IsDeleted)
                                {
                                    #region Update person

                                    // Runs before the supplier lookup, so the person's name and
                                    // type are refreshed even when the supplier row turns out to
                                    // be soft-deleted.
                                    using (var cmd = api.UpdateCmdBuilder.BuildCommand(BuildPersonUpdateStatement(model, userId, timestamp, person.Id)))
                                    {
                                        Logger.WriteCommand(cmd, "Updating person...");
                                        api.ExecuteNonQuery(cmd);
                                    }

                                    #endregion

                                    #region Supplier exists?

                                    using (var cmd = api.CreateCommand(System.Data.CommandType.Text))
                                    {
                                        // Looks up the supplier by PersonId, and only the first
                                        // row returned is read. The stored form JSON is kept for
                                        // the merge in the update.
                                        cmd.CommandText = "SELECT [Id], [IsDeleted], [SerializedDynFormData] FROM [People].[Supplier] WHERE [PersonId] = @p_PersonId";
                                        cmd.Parameters.Add(new SqlParameter("@p_PersonId", System.Data.SqlDbType.BigInt) { Value = person.Id });

                                        using (var r = api.ExecuteReader(cmd))
                                        {
                                            if (r.Read())
                                            {
                                                supplierId = r.GetInt64(0);
                                                supplierIsDeleted = r.GetBoolean(1);
                                                // A NULL column becomes a null string, the same
                                                // value the insert path gives to
                                                // MergeDynamicFormData.
                                                currentJson = r.IsDBNull(2) ? null : r.GetString(2);
                                            }
                                        }
                                    }

                                    // Zero means the lookup found no supplier row for this person.
                                    if (supplierId == 0)
                                    {
                                        #region Insert supplier


                                        // A live person without a supplier row gets one linked to
                                        // its existing id, and no new person is created.
                                        using (var cmd = api.InsertCmdBuilder.BuildCommand(BuildSupplierInsertStatement(model, tenantId, userId, timestamp, pty, person.Id)))
                                        {
                                            Logger.WriteCommand(cmd, "Inserting supplier...");
                                            api.ExecuteNonQuery(cmd);
                                        }

                                        #endregion
                                    }
                                    else
                                    {
                                        // A soft-deleted supplier is left as it is and is not
                                        // revived.
                                        if (!supplierIsDeleted)
                                        {
                                            #region Update supplier

                                            // currentJson carries the stored form data into the
                                            // builder, where it is merged with the model before
                                            // being written back.
                                            using (var cmd = api.UpdateCmdBuilder.BuildCommand(BuildSupplierUpdateStatement(model, userId, timestamp, pty, currentJson, supplierId)))
                                            {
                                                Logger.WriteCommand(cmd, "Updating supplier...");
                                                api.ExecuteNonQuery(cmd);
                                            }

                                            #endregion
                                        }
                                    }

                                    #endregion
                                }
                            }

                            // Reached on every path that did not throw, including the paths that
                            // wrote nothing for soft-deleted rows.
                            api.CommitTransaction();
                            // Leaves the retry loop after a successful commit.
                            break;
                        }
                        catch (ValidationException)
                        {
                            // Validation errors are never retried. They roll back and propagate at
                            // once.
                            api.RollbackTransaction();
                            // The rethrow keeps the original exception and stack. The outer catch
                            // converts only NotSupportedException, so this one leaves Upsert as it
                            // is.
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException e)
                        {
                            // Rolled back before deciding, so the next pass starts a fresh
                            // transaction. That pass repeats the branch check and the person
                            // lookup, and finds any row committed in between.
                            api.RollbackTransaction();

                            // Only the last pass logs an error and rethrows. An earlier pass logs
                            // a warning, and the while condition retriesCount > 0 starts the next
                            // one.
                            if (retriesCount == 0)
                            {
                                Logger.Error($"Fallo en {GetType().FullName}.Upsert", e);
                                throw;
                            }
                            else Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                        }
                        catch (DataAccessException e)
                        {
                            // Any other data access failure is not retried. It rolls back, logs
                            // with the type name and rethrows.
                            api.RollbackTransaction();
                            Logger.Error($"Fallo en {GetType().FullName}.Upsert", e);

                            throw;
                        }
                        catch (Exception e)
                        {
                            // Catches everything else, including a NotSupportedException or the
                            // exception from userId.Value on a null user, after rolling back. The
                            // outer handler still converts NotSupportedException.
                            api.RollbackTransaction();
                            Logger.Error($"Fallo en {GetType().FullName}.Upsert", e);

                            throw;
                        }
                    } while (retriesCount > 0);
                }
                finally
                {
                    // Runs once, after the loop ends by commit or by exception, closing the
                    // connection opened for all passes.
                    api.CloseConnection();
                }
            }
            catch (NotSupportedException e)
            {
                // Only the message is carried over, and the original exception is not attached as
                // an inner exception.
                throw new ValidationException(e.Message);
            }
        }

        /// <summary>
        /// Builds the supplier insert. When the person type is Person and all four name parts are
        /// blank, the single Name is split instead. Example: "Ana María López" gives PrimerNombre
        /// "Ana María" and ApellidoPaterno "López". A one-word name goes entirely into
        /// PrimerNombre. Each part is cut with Ellipse(150).
        /// </summary>
        Data.Query.InsertStatement BuildSupplierInsertStatement(IDataModel model, int? tenantId, long? userId, DateTime timestamp, PersonType personType, long personId)
        {
            // Targets People.Supplier, with the table and schema names taken from nameof.
            var statement = new Data.Query.InsertStatement(new DatabaseObject(name: nameof(Supplier), schema: nameof(People)));
            // Each optional column is written only if the model carries it, so absent fields fall
            // back to the table's defaults.
            statement.Columns.Add(new SetColumn(nameof(Supplier.PersonId), DataType.BigInt, model: personId));

            // The name rule applies only to PersonType.Person. Every other type takes the else
            // branch and nulls all four name parts.
            if (personType == PersonType.Person)
            {
                // If any one of the four parts is non-blank, no split is done, and only the parts
                // the model carries are written as sent, without Ellipse.
                if (string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>(nameof(Supplier.ApellidoMaterno))) &&
                    string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>(nameof(Supplier.ApellidoPaterno))) &&
                    string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>(nameof(Supplier.PrimerNombre))) &&
                    string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>(nameof(Supplier.SegundoNombre))))
                {
                    // A null Name is turned into an empty string, so SplitAndTrim never receives
                    // null.
                    var name = model.GetValueOrDefault<string>(nameof(Supplier.Name)) ?? "";
                    var parts = name.SplitAndTrim(' ');

                    // With two or more words, ApellidoMaterno and SegundoNombre are not written,
                    // so a new row keeps the table default for them.
                    if (parts.Length > 1)
                    {
                        // string.Join with start 0 and count parts.Length - 1 joins every word but
                        // the last with single spaces.
                        statement.Columns.Add(new SetColumn(nameof(Supplier.PrimerNombre), DataType.NVarChar, model: string.Join(' ', parts, 0, parts.Length - 1).Ellipse(150)));
                        statement.Columns.Add(new SetColumn(nameof(Supplier.ApellidoPaterno), DataType.NVarChar, model: parts[^1].Ellipse(150)));
                    }
                    else statement.Columns.Add(new SetColumn(nameof(Supplier.PrimerNombre), DataType.NVarChar, model: name.Ellipse(150)));
                }
                else
                {
                    // Only the parts present in the model are added. Absent parts are left to the
                    // table default, and a blank part that is present is written as it is.
                    if (model.HasColumn(nameof(Supplier.ApellidoMaterno)))
                        statement.Columns.Add(new SetColumn(nameof(Supplier.ApellidoMaterno), DataType.NVarChar, model: model[nameof(Supplier.ApellidoMaterno)]));

                    if (model.HasColumn(nameof(Supplier.ApellidoPaterno)))
                        statement.Columns.Add(new SetColumn(nameof(Supplier.ApellidoPaterno), DataType.NVarChar, model: model[nameof(Supplier.ApellidoPaterno)]));

                    if (model.HasColumn(nameof(Supplier.PrimerNombre)))
                        statement.Columns.Add(new SetColumn(nameof(Supplier.PrimerNombre), DataType.NVarChar, model: model[nameof(Supplier.PrimerNombre)]));

                    if (model.HasColumn(nameof(Supplier.SegundoNombre)))
                        statement.Columns.Add(new SetColumn(nameof(Supplier.SegundoNombre), DataType.NVarChar, model: model[nameof(Supplier.SegundoNombre)]));
                }
            }
            else
            {
                // Names of any other person type are stored as nulls, so split-name columns never
                // hold stale values.
                statement.Columns.Add(new SetColumn(nameof(Supplier.ApellidoMaterno), DataType.NVarChar, model: null));
                statement.Columns.Add(new SetColumn(nameof(Supplier.ApellidoPaterno), DataType.NVarChar, model: null));
                statement.Columns.Add(new SetColumn(nameof(Supplier.PrimerNombre), DataType.NVarChar, model: null));
                statement.Columns.Add(new SetColumn(nameof(Supplier.SegundoNombre), DataType.NVarChar, model: null));
            }

            // The remaining supplier fields follow one pattern: a column is added only if the
            // model has it, and its value is passed through unchanged under the listed database
            // type.
            if (model.HasColumn(nameof(Supplier.FechaConstitucionSociedad)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.FechaConstitucionSociedad), DataType.DateTime, model: model[nameof(Supplier.FechaConstitucionSociedad)]));

            if (model.HasColumn(nameof(Supplier.FechaInscripcion)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.FechaInscripcion), DataType.DateTime, model: model[nameof(Supplier.FechaInscripcion)]));

            if (model.HasColumn(nameof(Supplier.NumeroInscripcion)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.NumeroInscripcion), DataType.NVarChar, model: model[nameof(Supplier.NumeroInscripcion)]));

            if (model.HasColumn(nameof(Supplier.FormaJuridicaId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.FormaJuridicaId), DataType.BigInt, model: model[nameof(Supplier.FormaJuridicaId)]));

            if (model.HasColumn(nameof(Supplier.ActividadId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.ActividadId), DataType.BigInt, model: model[nameof(Supplier.ActividadId)]));

            if (model.HasColumn(nameof(Supplier.CondicionFiscalId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.CondicionFiscalId), DataType.BigInt, model: model[nameof(Supplier.CondicionFiscalId)]));

            if (model.HasColumn(nameof(Supplier.FechaIngreso)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.FechaIngreso), DataType.DateTime, model: model[nameof(Supplier.FechaIngreso)]));

            if (model.HasColumn(nameof(Supplier.NombreContactoPagos)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.NombreContactoPagos), DataType.NVarChar, model: model[nameof(Supplier.NombreContactoPagos)]));

            if (model.HasColumn(nameof(Supplier.TelefonoPagos)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.TelefonoPagos), DataType.NVarChar, model: model[nameof(Supplier.TelefonoPagos)]));

            if (model.HasColumn(nameof(Supplier.MailPagos)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.MailPagos), DataType.NVarChar, model: model[nameof(Supplier.MailPagos)]));

            // Each PEP column is copied on its own, and no check across these fields is made here.
            if (model.HasColumn(nameof(Supplier.EsPep)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.EsPep), DataType.Bit, model: model[nameof(Supplier.EsPep)]));

            if (model.HasColumn(nameof(Supplier.PepRelation)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepRelation), DataType.NVarChar, model: model[nameof(Supplier.PepRelation)]));

            if (model.HasColumn(nameof(Supplier.PepTitularName)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepTitularName), DataType.NVarChar, model: model[nameof(Supplier.PepTitularName)]));

            if (model.HasColumn(nameof(Supplier.PepPolitcalPosition)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepPolitcalPosition), DataType.NVarChar, model: model[nameof(Supplier.PepPolitcalPosition)]));

            if (model.HasColumn(nameof(Supplier.PepOrganization)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepOrganization), DataType.NVarChar, model: model[nameof(Supplier.PepOrganization)]));

            if (model.HasColumn(nameof(Supplier.PepStartPosition)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepStartPosition), DataType.DateTime, model: model[nameof(Supplier.PepStartPosition)]));

            if (model.HasColumn(nameof(Supplier.PepEndPosition)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepEndPosition), DataType.DateTime, model: model[nameof(Supplier.PepEndPosition)]));

            if (model.HasColumn(nameof(Supplier.EsSujetoObligado)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.EsSujetoObligado), DataType.Bit, model: model[nameof(Supplier.EsSujetoObligado)]));

            if (model.HasColumn(nameof(Supplier.TipoSujetoObligadoId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.TipoSujetoObligadoId), DataType.BigInt, model: model[nameof(Supplier.TipoSujetoObligadoId)]));

            // For an insert there is no stored form data, so null is merged with the model's
            // values.
            statement.Columns.Add(new SetColumn(nameof(Supplier.SerializedDynFormData), DataType.NText, model: DynamicFormHelpers.MergeDynamicFormData(_dynFormConfig, null, model).Serialize()));
            // TenantId, IsDeleted, CreationTime and CreatorUserId are always written, so a new row
            // starts live and stamped with the shared timestamp.
            statement.Columns.Add(new SetColumn(nameof(Supplier.TenantId), DataType.Int, model: tenantId.Value));
            statement.Columns.Add(new SetColumn(nameof(Supplier.IsDeleted), DataType.Bit, model: false));
            statement.Columns.Add(new SetColumn(nameof(Supplier.CreationTime), DataType.DateTime, timestamp));
            // userId and tenantId must not be null here, because .Value throws on null.
            statement.Columns.Add(new SetColumn(nameof(Supplier.CreatorUserId), DataType.BigInt, model: userId.Value));

            return statement;
        }

        /// <summary>
        /// Builds the supplier update. The name split and the optional-column rules match the
        /// insert. Columns that are absent from the model are not touched.
        /// </summary>
        Data.Query.UpdateStatement BuildSupplierUpdateStatement(IDataModel model, long? userId, DateTime timestamp, PersonType personType, string serializedDynFormData, long supplierId)
        {
            // Unlike the insert, PersonId, TenantId, IsDeleted and the creation audit columns are
            // never set, so an update keeps the supplier on its person and tenant.
            var statement = new Data.Query.UpdateStatement(new DatabaseObject(name: nameof(Supplier), schema: nameof(People)));

            // Example: a stored SegundoNombre "Luis" and a blank-parts model with Name "Ana López"
            // gives PrimerNombre "Ana" and ApellidoPaterno "López", and "Luis" stays as stored.
            if (personType == PersonType.Person)
            {
                if (string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>(nameof(Supplier.ApellidoMaterno))) &&
                    string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>(nameof(Supplier.ApellidoPaterno))) &&
                    string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>(nameof(Supplier.PrimerNombre))) &&
                    string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>(nameof(Supplier.SegundoNombre))))
                {
                    var name = model.GetValueOrDefault<string>(nameof(Supplier.Name)) ?? "";
                    var parts = name.SplitAndTrim(' ');

                    if (parts.Length > 1)
                    {
                        statement.Columns.Add(new SetColumn(nameof(Supplier.PrimerNombre), DataType.NVarChar, model: string.Join(' ', parts, 0, parts.Length - 1).Ellipse(150)));
                        statement.Columns.Add(new SetColumn(nameof(Supplier.ApellidoPaterno), DataType.NVarChar, model: parts[^1].Ellipse(150)));
                    }
                    else statement.Columns.Add(new SetColumn(nameof(Supplier.PrimerNombre), DataType.NVarChar, model: name.Ellipse(150)));
                }
                else
                {
                    // A part sent as blank still lands in this branch when another part is
                    // non-blank, and it then overwrites the stored value with that blank.
                    if (model.HasColumn(nameof(Supplier.ApellidoMaterno)))
                        statement.Columns.Add(new SetColumn(nameof(Supplier.ApellidoMaterno), DataType.NVarChar, model: model[nameof(Supplier.ApellidoMaterno)]));

                    if (model.HasColumn(nameof(Supplier.ApellidoPaterno)))
                        statement.Columns.Add(new SetColumn(nameof(Supplier.ApellidoPaterno), DataType.NVarChar, model: model[nameof(Supplier.ApellidoPaterno)]));

                    if (model.HasColumn(nameof(Supplier.PrimerNombre)))
                        statement.Columns.Add(new SetColumn(nameof(Supplier.PrimerNombre), DataType.NVarChar, model: model[nameof(Supplier.PrimerNombre)]));

                    if (model.HasColumn(nameof(Supplier.SegundoNombre)))
                        statement.Columns.Add(new SetColumn(nameof(Supplier.SegundoNombre), DataType.NVarChar, model: model[nameof(Supplier.SegundoNombre)]));
                }
            }
            else
            {
                // Any non-Person type clears all four stored parts on update as well, even parts
                // the model carries.
                statement.Columns.Add(new SetColumn(nameof(Supplier.ApellidoMaterno), DataType.NVarChar, model: null));
                statement.Columns.Add(new SetColumn(nameof(Supplier.ApellidoPaterno), DataType.NVarChar, model: null));
                statement.Columns.Add(new SetColumn(nameof(Supplier.PrimerNombre), DataType.NVarChar, model: null));
                statement.Columns.Add(new SetColumn(nameof(Supplier.SegundoNombre), DataType.NVarChar, model: null));
            }

            if (model.HasColumn(nameof(Supplier.FechaConstitucionSociedad)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.FechaConstitucionSociedad), DataType.DateTime, model: model[nameof(Supplier.FechaConstitucionSociedad)]));

            if (model.HasColumn(nameof(Supplier.FechaInscripcion)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.FechaInscripcion), DataType.DateTime, model: model[nameof(Supplier.FechaInscripcion)]));

            if (model.HasColumn(nameof(Supplier.NumeroInscripcion)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.NumeroInscripcion), DataType.NVarChar, model: model[nameof(Supplier.NumeroInscripcion)]));

            if (model.HasColumn(nameof(Supplier.FormaJuridicaId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.FormaJuridicaId), DataType.BigInt, model: model[nameof(Supplier.FormaJuridicaId)]));

            if (model.HasColumn(nameof(Supplier.ActividadId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.ActividadId), DataType.BigInt, model: model[nameof(Supplier.ActividadId)]));

            if (model.HasColumn(nameof(Supplier.CondicionFiscalId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.CondicionFiscalId), DataType.BigInt, model: model[nameof(Supplier.CondicionFiscalId)]));

            if (model.HasColumn(nameof(Supplier.FechaIngreso)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.FechaIngreso), DataType.DateTime, model: model[nameof(Supplier.FechaIngreso)]));

            if (model.HasColumn(nameof(Supplier.NombreContactoPagos)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.NombreContactoPagos), DataType.NVarChar, model: model[nameof(Supplier.NombreContactoPagos)]));

            if (model.HasColumn(nameof(Supplier.TelefonoPagos)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.TelefonoPagos), DataType.NVarChar, model: model[nameof(Supplier.TelefonoPagos)]));

            if (model.HasColumn(nameof(Supplier.MailPagos)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.MailPagos), DataType.NVarChar, model: model[nameof(Supplier.MailPagos)]));

            if (model.HasColumn(nameof(Supplier.EsPep)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.EsPep), DataType.Bit, model: model[nameof(Supplier.EsPep)]));

            if (model.HasColumn(nameof(Supplier.PepRelation)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepRelation), DataType.NVarChar, model: model[nameof(Supplier.PepRelation)]));

            if (model.HasColumn(nameof(Supplier.PepTitularName)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepTitularName), DataType.NVarChar, model: model[nameof(Supplier.PepTitularName)]));

            if (model.HasColumn(nameof(Supplier.PepPolitcalPosition)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepPolitcalPosition), DataType.NVarChar, model: model[nameof(Supplier.PepPolitcalPosition)]));

            if (model.HasColumn(nameof(Supplier.PepOrganization)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepOrganization), DataType.NVarChar, model: model[nameof(Supplier.PepOrganization)]));

            if (model.HasColumn(nameof(Supplier.PepStartPosition)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepStartPosition), DataType.DateTime, model: model[nameof(Supplier.PepStartPosition)]));

            if (model.HasColumn(nameof(Supplier.PepEndPosition)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.PepEndPosition), DataType.DateTime, model: model[nameof(Supplier.PepEndPosition)]));

            if (model.HasColumn(nameof(Supplier.EsSujetoObligado)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.EsSujetoObligado), DataType.Bit, model: model[nameof(Supplier.EsSujetoObligado)]));

            if (model.HasColumn(nameof(Supplier.TipoSujetoObligadoId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.TipoSujetoObligadoId), DataType.BigInt, model: model[nameof(Supplier.TipoSujetoObligadoId)]));

            // The stored JSON read earlier is merged with the model, so form fields not sent in
            // this call are passed to the merge together with the new values.
            statement.Columns.Add(new SetColumn(nameof(Supplier.SerializedDynFormData), DataType.NText, model: DynamicFormHelpers.MergeDynamicFormData(_dynFormConfig, serializedDynFormData, model).Serialize()));
            // Only the modification audit columns are set, so CreationTime and CreatorUserId keep
            // their inserted values.
            statement.Columns.Add(new SetColumn(nameof(Supplier.LastModificationTime), DataType.DateTime, timestamp));
            // userId.Value throws on a null user, which aborts the pass before the update runs. In
            // Upsert, the general handler then rolls back and rethrows.
            statement.Columns.Add(new SetColumn(nameof(Supplier.LastModifierUserId), DataType.BigInt, model: userId.Value));
            // The update is limited to the single supplier row found by PersonId.
            statement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn(nameof(Supplier.Id), DataType.BigInt), ComparisonOperator.Equal, supplierId)));

            return statement;
        }

        /// <summary>
        /// Builds the person insert. The autonumeric column lets the caller get back the generated
        /// id.
        /// </summary>
        Data.Query.InsertStatement BuildPersonInsertStatement(IDataModel model, int? tenantId, long? userId, bool spbe, DateTime timestamp, string idn, long idt, int? emp)
        {
            // Writes the People.Person row that the supplier insert then references through the
            // generated id.
            var statement = new Data.Query.InsertStatement(new DatabaseObject(name: nameof(Person), schema: nameof(People)));
            statement.Columns.Add(new AutonumericColumn());
            // idn and idt are the values already used for the GetPerson lookup and are not read
            // from the model again.
            statement.Columns.Add(new SetColumn(nameof(Person.Identification), DataType.NVarChar, model: idn));
            statement.Columns.Add(new SetColumn(nameof(Person.IdentificationTypeId), DataType.BigInt, model: idt));

            // EmpresaId is written only when people are not shared between empresas. This keeps
            // inserts consistent with how GetPerson matched.
            if (!spbe)
            {
                statement.Columns.Add(new SetColumn(nameof(Person.EmpresaId), DataType.Int, model: emp));
            }

            // Name and PersonType are always set, read through the model indexer without a
            // HasColumn check.
            statement.Columns.Add(new SetColumn(nameof(Person.Name), DataType.NVarChar, model: model[nameof(Supplier.Name)]));
            statement.Columns.Add(new SetColumn(nameof(Person.PersonType), DataType.TinyInt, model: model[nameof(Supplier.PersonType)]));

            if (model.HasColumn(nameof(Person.IdTributaria)))
                statement.Columns.Add(new SetColumn(nameof(Person.IdTributaria), DataType.NVarChar, model: model[nameof(Person.IdTributaria)]));

            // The column name comes from Supplier but the value is set on the Person row. When
            // SucursalTransId is present, Upsert has already checked this pair against the branch
            // table.
            if (model.HasColumn(nameof(Supplier.EmpresaTransId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.EmpresaTransId), DataType.Int, model: model[nameof(Supplier.EmpresaTransId)]));

            if (model.HasColumn(nameof(Supplier.SucursalTransId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.SucursalTransId), DataType.Int, model: model[nameof(Supplier.SucursalTransId)]));

            // The tenant and audit columns mirror the supplier insert and use the same timestamp.
            statement.Columns.Add(new SetColumn(nameof(Person.TenantId), DataType.Int, model: tenantId.Value));
            statement.Columns.Add(new SetColumn(nameof(Person.IsDeleted), DataType.Bit, model: false));
            statement.Columns.Add(new SetColumn(nameof(Person.CreationTime), DataType.DateTime, timestamp));
            statement.Columns.Add(new SetColumn(nameof(Person.CreatorUserId), DataType.BigInt, model: userId.Value));

            return statement;
        }

        /// <summary>
        /// Only the name, type, tax id and trans company and branch are refreshed. Identification
        /// and EmpresaId are never changed on an existing person.
        /// </summary>
        Data.Query.UpdateStatement BuildPersonUpdateStatement(IDataModel model, long? userId, DateTime timestamp, long personId)
        {
            // Updates People.Person. Name and PersonType are always overwritten from the model,
            // and the tax id and trans ids only when present.
            var statement = new Data.Query.UpdateStatement(new DatabaseObject(name: nameof(Person), schema: nameof(People)));

            statement.Columns.Add(new SetColumn(nameof(Person.Name), DataType.NVarChar, model: model[nameof(Supplier.Name)]));
            statement.Columns.Add(new SetColumn(nameof(Person.PersonType), DataType.TinyInt, model: model[nameof(Supplier.PersonType)]));

            if (model.HasColumn(nameof(Person.IdTributaria)))
                statement.Columns.Add(new SetColumn(nameof(Person.IdTributaria), DataType.NVarChar, model: model[nameof(Person.IdTributaria)]));

            if (model.HasColumn(nameof(Supplier.EmpresaTransId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.EmpresaTransId), DataType.Int, model: model[nameof(Supplier.EmpresaTransId)]));

            if (model.HasColumn(nameof(Supplier.SucursalTransId)))
                statement.Columns.Add(new SetColumn(nameof(Supplier.SucursalTransId), DataType.Int, model: model[nameof(Supplier.SucursalTransId)]));

            // CreationTime and CreatorUserId are left as written at insert.
            statement.Columns.Add(new SetColumn(nameof(Person.LastModificationTime), DataType.DateTime, timestamp));
            statement.Columns.Add(new SetColumn(nameof(Person.LastModifierUserId), DataType.BigInt, model: userId.Value));
            // Restricts the update to the person that GetPerson found in Upsert.
            statement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn(nameof(Person.Id), DataType.BigInt), ComparisonOperator.Equal, personId)));

            return statement;
        }
    }
}
