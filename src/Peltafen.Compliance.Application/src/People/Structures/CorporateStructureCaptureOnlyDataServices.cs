/*
 * Writes one corporate-structure link between a legal person and a related person into SQL Server
 * for a tenant. When the related person is missing and the model carries a name and type, it
 * inserts that person first. Upsert reads a tenant setting once per instance through
 * CacheServiceRequiredData, and the cached flag decides whether person lookups and inserts carry
 * the model's EmpresaId. Each attempt runs all its reads and writes in one transaction on one
 * connection. A duplicated primary key rolls back and retries, up to three attempts, while other
 * failures roll back and propagate. The connection is closed once the attempts end, and a
 * NotSupportedException reaches the caller as a ValidationException.
 */
using System;
using System.Data;
using System.Data.Common;
using Abp.Dependency;
using Abp.Timing;
using Peltafen.Compliance.Data.Query;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.People.Structures;

/// <summary>
/// Registered as an ABP transient dependency, so each resolution yields a new instance, and the two
/// fields below are state that lives only as long as that instance.
/// </summary>
public class CorporateStructureCaptureOnlyDataServices : DataServices, ITransientDependency
{
    /// <summary>
    /// True until the first Upsert triggers the setting read. It is cleared before the read
    /// happens, so the read runs at most once per instance, even when the read throws.
    /// </summary>
    private bool _cacheServiceRequiredData;
    /// <summary>
    /// Holds the parsed People.SharePeopleBetweenEmpresas setting once loaded. It starts true, so
    /// true is also kept when the setting text is not a valid boolean. True sends Upsert down the
    /// branch that passes null for EmpresaId; false sends it down the branch that passes the
    /// model's EmpresaId.
    /// </summary>
    private bool _spbe;

    public CorporateStructureCaptureOnlyDataServices()
    {
        // Source that L(...) uses to resolve the CorporateStructure.Val.* message keys thrown by
        // Upsert.
        LocalizationSourceName = "People";
        _spbe = true;
        _cacheServiceRequiredData = true;
    }

    /// <summary>
    /// Loads the tenant setting into _spbe on the first call only. It opens its own unit of work
    /// scoped to the given tenant, reads the setting with the tenant id passed explicitly, and
    /// completes the unit of work. Later calls return at once, even when they pass a different
    /// tenant id.
    /// </summary>
    private void CacheServiceRequiredData(int tenantId)
    {
        if(_cacheServiceRequiredData)
        {
            // Cleared before any work, so a failed setting read is not attempted again on this
            // instance and _spbe keeps its constructor value of true.
            _cacheServiceRequiredData = false;

            using (var uow = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    // A null setting falls back to "true". Text such as "False" parses to false,
                    // while text such as "no" fails TryParse and leaves _spbe unchanged.
                    if (bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out var value))
                    {
                        _spbe = value;    
                    }

                    // Marks the unit of work as successful; disposing it without this call would
                    // treat it as failed.
                    uow.Complete();
                }
            }
        }
    }

    /// <summary>
    /// model must be non-null and tenantId must pass ThrowHelper.EnsureTenantId before any database
    /// work. userId is dereferenced with .Value only when a row is inserted or updated, so a null
    /// userId fails at that point, inside the transaction, where the exception is rolled back,
    /// logged and rethrown. executionId and data are not read here.
    /// </summary>
    public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
    {
        if (model == null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        ThrowHelper.EnsureTenantId(tenantId);

        CacheServiceRequiredData(tenantId.Value);

        // One timestamp for the whole call. The person rows, their system modification stamps and
        // the structure row all get the same value, and every retry reuses it.
        var now = Clock.Now.Truncate();
        // Counts the attempts left and is decremented at the start of each pass, going 3 to 2,
        // then 1, then 0, which gives three attempts. A DuplicatedPrimaryKeyException on the third
        // pass sees 0 and is rethrown instead of retried.
        var retries = 3;

        Person personaJuridica = null;
        Person personaRelacionada = null;

        // Declared outside the loop, so values set by one attempt are still there in the next. id
        // stays 0 unless the select below finds a row, and that choice decides between insert and
        // update.
        var relatedPersonId = 0L;
        var id = default(long);
        // Receives the IsDeleted column of the matching row. When it is true, the existing row is
        // neither updated nor inserted again.
        var existeDatoAdicionalEmpresa = false;

        try
        {
            // Obtained before the inner try, so the finally below closes a connection only when an
            // api object exists. A NotSupportedException from here or from inside the attempts
            // becomes a ValidationException at the outer catch.
            var api = GetSqlServerApi(tenantId);

            try
            {
                api.OpenConnection();

                do
                {
                    retries--;

                    // Each attempt gets its own transaction on the same open connection. Every
                    // catch below rolls that transaction back before deciding whether to retry.
                    api.BeginTransaction();

                    try
                    {
                        // A missing identification becomes an empty string, so each lookup
                        // receives a non-null identification value.
                        var personIdentification      = model.GetValueOrDefault<string>("PersonaJuridicaIdentification") ?? string.Empty;
                        var personIdentificationType  = model.GetValueOrDefault<long>("PersonaJuridicaIdentificationTypeId");

                        var relatedPersonIdentification     = model.GetValueOrDefault<string>("RelatedPersonIdentification") ?? string.Empty;
                        var relatedPersonIdentificationType = model.GetValueOrDefault<long>("RelatedPersonIdentificationTypeId");

                        // Read on both branches but passed to lookups only when _spbe is false.
                        // That branch also writes it with .Value, so a null EmpresaId there fails
                        // as soon as a related person has to be inserted.
                        var empresaId = model.GetValueOrDefault<int?>("EmpresaId");

                        // With the flag on, lookups pass null for EmpresaId and new people are
                        // inserted without an EmpresaId column. With it off, both carry the
                        // model's EmpresaId, and messages use the .1 keys, which take EmpresaId as
                        // a third argument.
                        if (_spbe)
                        {
                            personaJuridica = api.GetPerson(tenantId.Value, personIdentification, personIdentificationType, null, true);

                            if (personaJuridica == null)
                            {
                                throw new ValidationException(L("CorporateStructure.Val.Upsert.PersonNotFound.0", personIdentificationType, personIdentification));
                            }

                            // The first person must be of type JURIDICA. Any other type ends the
                            // call with a validation error after a rollback.
                            if (personaJuridica.PersonType != PersonType.JURIDICA)
                            {
                                throw new ValidationException(L("CorporateStructure.Val.Upsert.PersonNotPJ.0", personIdentificationType, personIdentification));
                            }

                            personaRelacionada = api.GetPerson(tenantId.Value, relatedPersonIdentification, relatedPersonIdentificationType, null, true);

                            if (personaRelacionada == null)
                            {
                                // A missing related person is created only when the model supplies
                                // both RelatedPersonName and RelatedPersonType; otherwise the call
                                // fails validation. RelatedPersonIdTributaria is optional and
                                // written only when present.
                                if (model.HasColumn("RelatedPersonName") && model.HasColumn("RelatedPersonType"))
                                {
                                    var command = new InsertStatement(new DatabaseObject("People", nameof(Person)));

                                    // Paired with ExecuteNonQueryAndGetId below, which returns the
                                    // new person's id. That id becomes relatedPersonId for the
                                    // structure row.
                                    command.Columns.Add(new AutonumericColumn());
                                    command.Columns.Add(new SetColumn(nameof(Person.Identification), DataType.VarChar, relatedPersonIdentification));
                                    command.Columns.Add(new SetColumn(nameof(Person.IdentificationTypeId), DataType.BigInt, relatedPersonIdentificationType));
                                    command.Columns.Add(new SetColumn(nameof(Person.Name), DataType.VarChar, model["RelatedPersonName"]));
                                    command.Columns.Add(new SetColumn(nameof(Person.PersonType), DataType.Custom, model["RelatedPersonType"]));

                                    if (model.HasColumn("RelatedPersonIdTributaria"))
                                    {
                                        command.Columns.Add(new SetColumn("RelatedPersonIdTributaria", DataType.VarChar, model["RelatedPersonIdTributaria"]));
                                    }

                                    command.Columns.Add(new SetColumn(nameof(Person.TenantId), DataType.Int, tenantId.Value));
                                    command.Columns.Add(new SetColumn(nameof(Person.IsDeleted), DataType.Boolean, 0));
                                    command.Columns.Add(new SetColumn(nameof(Person.CreationTime), DataType.DateTime, now));
                                    // userId.Value throws InvalidOperationException when userId is
                                    // null. The general catch then rolls the attempt back, logs
                                    // the exception and rethrows it.
                                    command.Columns.Add(new SetColumn(nameof(Person.CreatorUserId), DataType.BigInt, userId.Value));

                                    using (var cmd = api.InsertCmdBuilder.BuildCommand(command))
                                    {
                                        Logger.WriteCommand(cmd, "Inserting related person...");

                                        relatedPersonId = api.ExecuteNonQueryAndGetId<long>(cmd);
                                    }
                                }
                                else
                                {
                                    throw new ValidationException(L("CorporateStructure.Val.Upsert.RelatedPersonNotFound.0", relatedPersonIdentificationType, relatedPersonIdentification));
                                }
                            }
                            else
                            {
                                // An existing related person is linked as found. The model's name,
                                // type and tax columns are ignored for that person.
                                relatedPersonId = personaRelacionada.Id;
                            }
                        }
                        else
                        {
                            // Same flow as the branch above, but the lookups and the
                            // related-person insert are scoped by the model's EmpresaId.
                            personaJuridica = api.GetPerson(tenantId.Value, personIdentification, personIdentificationType, empresaId, true);

                            if (personaJuridica == null)
                            {
                                throw new ValidationException(L("CorporateStructure.Val.Upsert.PersonNotFound.1", personIdentificationType, personIdentification, empresaId));
                            }

                            if (personaJuridica.PersonType != PersonType.JURIDICA)
                            {
                                throw new ValidationException(L("CorporateStructure.Val.Upsert.PersonNotPJ.1", personIdentificationType, personIdentification, empresaId));
                            }

                            personaRelacionada = api.GetPerson(tenantId.Value, relatedPersonIdentification, relatedPersonIdentificationType, empresaId, true);

                            if (personaRelacionada == null)
                            {
                                if (model.HasColumn("RelatedPersonName") && model.HasColumn("RelatedPersonType"))
                                {
                                    var command = new InsertStatement(new DatabaseObject("People", nameof(Person)));

                                    command.Columns.Add(new AutonumericColumn());
                                    command.Columns.Add(new SetColumn(nameof(Person.Identification), DataType.VarChar, relatedPersonIdentification));
                                    command.Columns.Add(new SetColumn(nameof(Person.IdentificationTypeId), DataType.BigInt, relatedPersonIdentificationType));
                                    // empresaId.Value throws when the model has no EmpresaId. The
                                    // exception reaches the general catch, which rolls back, logs
                                    // and rethrows.
                                    command.Columns.Add(new SetColumn(nameof(Person.EmpresaId), DataType.Int, empresaId.Value));
                                    command.Columns.Add(new SetColumn(nameof(Person.Name), DataType.VarChar, model["RelatedPersonName"]));
                                    command.Columns.Add(new SetColumn(nameof(Person.PersonType), DataType.Custom, model["RelatedPersonType"]));

                                    if (model.HasColumn("RelatedPersonIdTributaria"))
                                    {
                                        command.Columns.Add(new SetColumn("RelatedPersonIdTributaria", DataType.VarChar, model["RelatedPersonIdTributaria"]));
                                    }

                                    command.Columns.Add(new SetColumn(nameof(Person.TenantId), DataType.Int, tenantId.Value));
                                    command.Columns.Add(new SetColumn(nameof(Person.IsDeleted), DataType.Boolean, 0));
                                    command.Columns.Add(new SetColumn(nameof(Person.CreationTime), DataType.DateTime, now));
                                    command.Columns.Add(new SetColumn(nameof(Person.CreatorUserId), DataType.BigInt, userId.Value));

                                    using (var cmd = api.InsertCmdBuilder.BuildCommand(command))
                                    {
                                        Logger.WriteCommand(cmd, "Inserting related person...");

                                        relatedPersonId = api.ExecuteNonQueryAndGetId<long>(cmd);
                                    }
                                }
                                else
                                {
                                    throw new ValidationException(L("CorporateStructure.Val.Upsert.RelatedPersonNotFound.1", relatedPersonIdentificationType, relatedPersonIdentification, empresaId));
                                }
                            }
                            else
                            {
                                relatedPersonId = personaRelacionada.Id;
                            }
                        }

                        // Both people are stamped with the call's timestamp inside the
                        // transaction, before the structure write, so a later failure in this
                        // attempt rolls these stamps back too. personaJuridica is non-null here
                        // because both branches throw when it is missing.
                        api.SetPersonSystemLastModificationTime(personaJuridica.Id, now);
                        api.SetPersonSystemLastModificationTime(relatedPersonId, now);

                        using (var cmd = api.CreateCommand(CommandType.Text))
                        {
                            // Matches only a top-level link (ParentId IS NULL) between the two
                            // people in this tenant. Rows with a ParentId are never matched, so
                            // they neither block an insert nor receive the update. If several rows
                            // match, only the first one read is used.
                            cmd.CommandText = @"SELECT [Id], [IsDeleted] FROM [People].[CorporateStructure]
                                                       WHERE [PersonaJuridicaId] = @p_PersonaJuridicaId
                                                         AND [RelatedPersonId] = @p_RelatedPersonId
                                                         AND [ParentId] IS NULL
                                                         AND [TenantId] = @p_TenantId";

                            cmd.Parameters.Add(new SqlParameter("@p_PersonaJuridicaId", SqlDbType.BigInt) { Value = personaJuridica.Id });
                            cmd.Parameters.Add(new SqlParameter("@p_RelatedPersonId", SqlDbType.BigInt) { Value = relatedPersonId });
                            cmd.Parameters.Add(new SqlParameter("@p_TenantId", SqlDbType.Int) { Value = tenantId.Value });

                            using (var rdr = api.ExecuteReader(cmd))
                            {
                                // With no row, id stays 0 and the flag stays false, which leads to
                                // the insert below.
                                if (rdr.Read())
                                {
                                    id = rdr.GetInt64(0);
                                    existeDatoAdicionalEmpresa = rdr.GetBoolean(1);
                                }
                            }
                        }

                        // TipoNominaId is always written; every other descriptive column is added
                        // only when the model has it, and absent ones are left out of the
                        // statement. No key is read back, because nothing after this needs the new
                        // row's id.
                        if (id == 0L)
                        {
                            var command = new InsertStatement(new DatabaseObject("People", nameof(CorporateStructure)));

                            command.Columns.Add(new SetColumn(nameof(CorporateStructure.PersonaJuridicaId), DataType.BigInt, personaJuridica.Id));
                            command.Columns.Add(new SetColumn(nameof(CorporateStructure.RelatedPersonId), DataType.BigInt, relatedPersonId));
                            command.Columns.Add(new SetColumn(nameof(CorporateStructure.TipoNominaId), DataType.BigInt, model["TipoNominaId"]));

                            if (model.HasColumn("CantidadCuotas"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.CantidadCuotas), DataType.Int, model["CantidadCuotas"]));
                            }
                            if (model.HasColumn("CantidadAcciones"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.CantidadAcciones), DataType.Int, model["CantidadAcciones"]));
                            }
                            if (model.HasColumn("PorcentajeAcciones"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.PorcentajeAcciones), DataType.Decimal, model["PorcentajeAcciones"]));
                            }
                            if (model.HasColumn("PorcentajeCapital"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.PorcentajeCapital), DataType.Decimal, model["PorcentajeCapital"]));
                            }
                            if (model.HasColumn("PorcentajeVotos"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.PorcentajeVotos), DataType.Decimal, model["PorcentajeVotos"]));
                            }
                            if (model.HasColumn("TipoPersonaControlanteId"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.TipoPersonaControlanteId), DataType.BigInt, model["TipoPersonaControlanteId"]));
                            }
                            if (model.HasColumn("TipoSociedadId"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.TipoSociedadId), DataType.BigInt, model["TipoSociedadId"]));
                            }
                            if (model.HasColumn("TipoSocioId"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.TipoSocioId), DataType.BigInt, model["TipoSocioId"]));
                            }
                            if (model.HasColumn("TipoRelacionId"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.TipoRelacionId), DataType.BigInt, model["TipoRelacionId"]));
                            }
                            if (model.HasColumn("DeclaracionFacta"))
                            {
                                // Flags are read through GetValueOrDefault<bool> and written as 1
                                // or 0, so a model value of true writes 1 and false writes 0.
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.DeclaracionFacta), DataType.Boolean, model.GetValueOrDefault<bool>("DeclaracionFacta") ? 1 : 0));
                            }
                            if (model.HasColumn("DeclaracionSsoo"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.DeclaracionSsoo), DataType.Boolean, model.GetValueOrDefault<bool>("DeclaracionSsoo") ? 1 : 0));
                            }
                            if (model.HasColumn("DeclaracionCrs"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.DeclaracionCrs), DataType.Boolean, model.GetValueOrDefault<bool>("DeclaracionCrs") ? 1 : 0));
                            }
                            if (model.HasColumn("DeclaracionPep"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.DeclaracionPep), DataType.Boolean, model.GetValueOrDefault<bool>("DeclaracionPep") ? 1 : 0));
                            }
                            if (model.HasColumn("LugarEstablecimiento"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.LugarEstablecimiento), DataType.VarChar, model["LugarEstablecimiento"]));
                            }
                            if (model.HasColumn("ResidenciaDistintasJurisdicciones"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.ResidenciaDistintasJurisdicciones), DataType.Boolean, model.GetValueOrDefault<bool>("ResidenciaDistintasJurisdicciones") ? 1 : 0));
                            }
                            if (model.HasColumn("CotizaEnBolsa"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.CotizaEnBolsa), DataType.Boolean, model.GetValueOrDefault<bool>("CotizaEnBolsa") ? 1 : 0));
                            }
                            if (model.HasColumn("Comentarios"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.Comentarios), DataType.NVarChar, model["Comentarios"]));
                            }

                            // Audit columns come last. Writing IsDeleted as 0 means a later call
                            // that finds this row takes the update path.
                            command.Columns.Add(new SetColumn(nameof(CorporateStructure.TenantId), DataType.Int, tenantId.Value));
                            command.Columns.Add(new SetColumn(nameof(CorporateStructure.IsDeleted), DataType.Boolean, 0));
                            command.Columns.Add(new SetColumn(nameof(CorporateStructure.CreationTime), DataType.DateTime, now));
                            command.Columns.Add(new SetColumn(nameof(CorporateStructure.CreatorUserId), DataType.BigInt, userId.Value));

                            using (var cmd = api.InsertCmdBuilder.BuildCommand(command))
                            {
                                Logger.WriteCommand(cmd, "Inserting corporate structure...");

                                api.ExecuteNonQuery(cmd);
                            }
                        }
                        else if (existeDatoAdicionalEmpresa == false)
                        {
                            // Uses the same optional columns as the insert minus TipoNominaId, so
                            // an existing link never has TipoNominaId changed. Columns absent from
                            // the model keep their stored values.
                            var command = new UpdateStatement(new DatabaseObject("People", nameof(CorporateStructure)));

                            if (model.HasColumn("CantidadCuotas"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.CantidadCuotas), DataType.Int, model["CantidadCuotas"]));
                            }
                            if (model.HasColumn("CantidadAcciones"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.CantidadAcciones), DataType.Int, model["CantidadAcciones"]));
                            }
                            if (model.HasColumn("PorcentajeAcciones"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.PorcentajeAcciones), DataType.Decimal, model["PorcentajeAcciones"]));
                            }
                            if (model.HasColumn("PorcentajeCapital"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.PorcentajeCapital), DataType.Decimal, model["PorcentajeCapital"]));
                            }
                            if (model.HasColumn("PorcentajeVotos"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.PorcentajeVotos), DataType.Decimal, model["PorcentajeVotos"]));
                            }
                            if (model.HasColumn("TipoPersonaControlanteId"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.TipoPersonaControlanteId), DataType.BigInt, model["TipoPersonaControlanteId"]));
                            }
                            if (model.HasColumn("TipoSociedadId"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.TipoSociedadId), DataType.BigInt, model["TipoSociedadId"]));
                            }
                            if (model.HasColumn("TipoSocioId"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.TipoSocioId), DataType.BigInt, model["TipoSocioId"]));
                            }
                            if (model.HasColumn("TipoRelacionId"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.TipoRelacionId), DataType.BigInt, model["TipoRelacionId"]));
                            }
                            if (model.HasColumn("DeclaracionFacta"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.DeclaracionFacta), DataType.Boolean, model.GetValueOrDefault<bool>("DeclaracionFacta") ? 1 : 0));
                            }
                            if (model.HasColumn("DeclaracionSsoo"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.DeclaracionSsoo), DataType.Boolean, model.GetValueOrDefault<bool>("DeclaracionSsoo") ? 1 : 0));
                            }
                            if (model.HasColumn("DeclaracionCrs"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.DeclaracionCrs), DataType.Boolean, model.GetValueOrDefault<bool>("DeclaracionCrs") ? 1 : 0));
                            }
                            if (model.HasColumn("DeclaracionPep"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.DeclaracionPep), DataType.Boolean, model.GetValueOrDefault<bool>("DeclaracionPep") ? 1 : 0));
                            }
                            if (model.HasColumn("LugarEstablecimiento"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.LugarEstablecimiento), DataType.VarChar, model["LugarEstablecimiento"]));
                            }
                            if (model.HasColumn("ResidenciaDistintasJurisdicciones"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.ResidenciaDistintasJurisdicciones), DataType.Boolean, model.GetValueOrDefault<bool>("ResidenciaDistintasJurisdicciones") ? 1 : 0));
                            }
                            if (model.HasColumn("CotizaEnBolsa"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.CotizaEnBolsa), DataType.Boolean, model.GetValueOrDefault<bool>("CotizaEnBolsa") ? 1 : 0));
                            }
                            if (model.HasColumn("Comentarios"))
                            {
                                command.Columns.Add(new SetColumn(nameof(CorporateStructure.Comentarios), DataType.NVarChar, model["Comentarios"]));
                            }

                            // Always set, so the statement has at least these two columns even
                            // when the model carries no optional field.
                            command.Columns.Add(new SetColumn(nameof(CorporateStructure.LastModificationTime), DataType.DateTime, now));
                            command.Columns.Add(new SetColumn(nameof(CorporateStructure.LastModifierUserId), DataType.BigInt, userId.Value));

                            // nameof(Person.Id) yields the column name Id. The filter uses only
                            // the id found by the tenant-scoped select above, so exactly that row
                            // is updated.
                            command.WhereConditions.Add(
                                new SearchCondition(
                                    new ValuePredicate(new PredicateColumn(nameof(Person.Id), DataType.BigInt), ComparisonOperator.Equals, id)));

                            using (var cmd = api.UpdateCmdBuilder.BuildCommand(command))
                            {
                                Logger.WriteCommand(cmd, "Updating corporate structure...");

                                api.ExecuteNonQuery(cmd);
                            }
                        }

                        // Committing and then breaking ends the loop after the first attempt that
                        // succeeds.
                        api.CommitTransaction();

                        break;
                    }
                    catch (ValidationException)
                    {
                        // Validation failures roll back and propagate at once; they are never
                        // retried or logged here.
                        api.RollbackTransaction();
                        throw;
                    }
                    catch (DuplicatedPrimaryKeyException e)
                    {
                        // Example: a duplicate on the first attempt leaves retries at 2, logs a
                        // warning and loops into a new transaction that repeats every lookup. A
                        // duplicate on the third attempt leaves 0, logs an error and rethrows.
                        api.RollbackTransaction();

                        if(retries == 0)
                        {
                            Logger.Error("Fallo en " + GetType().FullName + ".Upsert", e);

                            throw;
                        }

                        Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                    }
                    catch (DataAccessException e)
                    {
                        // Other data access failures are never retried. They are rolled back,
                        // logged with the class's full name and rethrown.
                        api.RollbackTransaction();

                        Logger.Error("Fallo en " + GetType().FullName + ".Upsert", e);

                        throw;
                    }
                    catch (Exception e)
                    {
                        // Any other exception, including InvalidOperationException from a null
                        // .Value, gets the same rollback, log and rethrow.
                        api.RollbackTransaction();

                        Logger.Error("Fallo en " + GetType().FullName + ".Upsert", e);

                        throw;
                    }
                }
                while (retries > 0);
            }
            finally
            {
                // Runs both after success and after every rethrow from the attempts, so the
                // connection opened above is always closed.
                api.CloseConnection();
            }
        }
        catch (NotSupportedException e)
        {
            // Only the message is kept; the original exception is not attached. If it arose inside
            // an attempt, it was already rolled back and logged.
            throw new ValidationException(e.Message);
        }
    }
}
