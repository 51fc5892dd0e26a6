/*
 * Validates and records one captured operation for a tenant in a single SQL Server transaction.
 * Upsert resolves the main person against the tenant's data, and optionally an intervening person
 * and an account, and fails with a ValidationException when a referenced record is missing or
 * deleted. It then inserts a ConcesionariosOperacion row and a CaptureBusinessRulesProcessControl
 * row, and the control row points at the operation through the same generated Id. Before this,
 * CacheServiceRequiredData reads a tenant setting once per instance, and that setting decides
 * whether person lookups are scoped by empresa. The whole pass is retried up to three times on a
 * duplicated primary key, with new generated Ids each time.
 */
using Abp.Dependency;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Runtime.Caching;
using Abp.Timing;
using Peltafen.Compliance.People;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Data.Common;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    /// <summary>
    /// Limits the service to the tenant side, which fits Upsert's need for a tenant id. It is
    /// registered as transient, so each resolved instance loads and keeps its own copy of the
    /// setting held in the fields below.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class SosConcesionariosOperacionCaptureOnlyDataServices: DataServices, ITransientDependency
    {
        /// <summary>
        /// Set to true by the constructor and cleared at the start of the first load. The setting
        /// is therefore read at most once per instance, even if that read throws.
        /// </summary>
        private bool _cacheServiceRequiredData;
        /// <summary>
        /// Holds the value of the tenant setting People.SharePeopleBetweenEmpresas. When true,
        /// persons are looked up by identification and type alone; when false, each lookup also
        /// takes an empresa id. It stays true until the setting is loaded.
        /// </summary>
        private bool _spbe;

        public SosConcesionariosOperacionCaptureOnlyDataServices()
        {
            // Names the source that L(...) uses for the validation messages thrown by Upsert.
            LocalizationSourceName =
                "Sos";
            _spbe = true;
            _cacheServiceRequiredData = true;
        }

        /// <summary>
        /// Loads _spbe inside its own unit of work, with the tenant set to tenantId. A missing
        /// setting falls back to "true". A value that doesn't parse as a Boolean leaves _spbe
        /// unchanged: for example, "false" sets it false, while "no" keeps it true. Only the first
        /// call on an instance reads the setting, and later calls, even with another tenantId, keep
        /// the value read first.
        /// </summary>
        private void CacheServiceRequiredData(int tenantId)
        {
            if (_cacheServiceRequiredData)
            {
                _cacheServiceRequiredData = false;
                using (var uow = UnitOfWorkManager.Begin())
                {
                    // Sets the tenant on the current unit of work so that the setting lookup
                    // resolves for that tenant. This scope is disposed before the unit of work
                    // itself.
                    using (
                        UnitOfWorkManager.Current.SetTenantId(
                            tenantId))
                    {
                        bool spbe;
                        if (Boolean.TryParse(
                            SettingManager.GetSettingValueForTenant(
                                "People.SharePeopleBetweenEmpresas",
                                tenantId) ?? "true"
                            , out spbe))
                        {
                            _spbe = spbe;
                        }

                        // Marks the unit of work as completed before both using blocks dispose it.
                        uow.Complete();
                    }
                }
            }
        }

        /// <summary>
        /// Every successful call inserts a new ConcesionariosOperacion row with a freshly generated
        /// Id and doesn't look up or update an existing operation. model supplies the field values
        /// by name. data is stored as BusinessRulesIdentifier on the control row, and executionId
        /// is stored only when IsPresent accepts it. userId must have a value, because its Value is
        /// read for CreatorUserId.
        /// </summary>
        public override void Upsert(
            int? tenantId,
            long? userId,
            IDataModel model,
            string executionId,
            string data)
        {
            // Checked before any tenant or database work, so a missing model fails without opening
            // a connection.
            if (model == null)
                throw new ArgumentNullException("model");

            // Currently, a tenantId must be provided
            tenantId.EnsureTenantId();
            // Must run before the loop, because the person lookups below branch on _spbe, which
            // this call loads. It sits outside both try blocks, so a failure here is neither
            // logged nor turned into a ValidationException by the catches below.
            CacheServiceRequiredData(tenantId.Value);

            // Read once and reused on every retry. The same value stamps the person's modification
            // time, the account's LastActivity and both CreationTime columns, so all rows written
            // by one call agree.
            DateTime now = Clock.Now.Truncate();

            const int MAX_ATTEMPT = 3;
            // Each pass decrements attempt before doing any work, so with MAX_ATTEMPT at 3 the
            // passes run with attempt at 2, 1 and 0. Only a duplicated primary key loops back, and
            // on the pass where attempt is 0 it is rethrown, which gives at most three tries.
            int attempt = MAX_ATTEMPT;
            try
            {
                // Obtained inside the outer try, so a NotSupportedException raised while creating
                // the API is turned into a ValidationException, like one raised anywhere further
                // down.
                var dapi = GetSqlServerApi(tenantId);
                try
                {
                    // One connection serves all retries. The finally block closes it whether the
                    // loop commits, rethrows or runs out of attempts.
                    dapi.OpenConnection();

                    do
                    {
                        attempt -= 1;

                        // Each attempt starts a new transaction. Every exit from the try below
                        // either commits it or rolls it back, so a retry starts without leftover
                        // work from the failed pass.
                        dapi.BeginTransaction();
                        try
                        {
                            // The main person is always required. Its identification and type are
                            // read before the branch because both lookup paths use them.
                            string personIdentification =
                                model.GetValueOrDefault<string>(
                                    "PersonIdentification");
                            long personIdentificationTypeId =
                                model.GetValueOrDefault<long>(
                                    "PersonIdentificationTypeId");
                            // Scratch variable. It first holds the main person's empresa, then the
                            // intervening person's. Later it holds the person's EmpresaTransId and
                            // then SucursalTransId, only for the positive-value checks on the
                            // control row.
                            int personEmpresaId;

                            #region Person Validation ...

                            Person person;
                            // Stays null unless an intervening person identification is supplied.
                            // While it is null, PersonIntervinienteId is left out of the operation
                            // insert.
                            Person person2 = null;
                            // Shared people: a person is identified by tenant, identification and
                            // identification type, with no empresa filter.
                            if (_spbe)
                            {
                                person = dapi.GetPerson(
                                    tenantId.Value,
                                    personIdentification,
                                    personIdentificationTypeId);
                                // A soft-deleted person is treated the same as a missing one. The
                                // catch below rolls back this ValidationException and rethrows it
                                // without logging or retry.
                                if (person == null || person.IsDeleted)
                                {
                                    throw new ValidationException(
                                        L("Operacion.Val.Person.NotFound.0",
                                            personIdentification,
                                            personIdentificationTypeId));
                                }

                                // The intervening person is optional. A null, empty or
                                // whitespace-only identification skips it entirely, while a
                                // non-blank one must resolve to a live person or the call fails.
                                if (!String.IsNullOrWhiteSpace(
                                    model.GetValueOrDefault<string>(
                                        "PersonIntervIdentification")))
                                {
                                    string personIntervIdentification =
                                        model.GetValueOrDefault<string>(
                                            "PersonIntervIdentification");
                                    long personIntervIdentificationTypeId =
                                        model.GetValueOrDefault<long>(
                                            "PersonIntervIdentificationTypeId");
                                    person2 = dapi.GetPerson(
                                        tenantId.Value,
                                        personIntervIdentification,
                                        personIntervIdentificationTypeId);
                                    if (person2 == null || person2.IsDeleted)
                                    {
                                        throw new ValidationException(
                                            L("SosConcesionariosOperacion.Val.Upsert.PersonIntervNotFound.0",
                                                personIntervIdentification,
                                                personIntervIdentificationTypeId));
                                    }
                                }
                            }
                            else
                            {
                                // Non-shared people: the lookup also requires the empresa id from
                                // PersonEmpresaId, so the same identification and type can resolve
                                // to different persons in different empresas.
                                personEmpresaId =
                                    model.GetValueOrDefault<int>(
                                        "PersonEmpresaId");
                                person = dapi.GetPerson(
                                    tenantId.Value,
                                    personIdentification,
                                    personIdentificationTypeId,
                                    personEmpresaId);
                                if (person == null || person.IsDeleted)
                                {
                                    throw new ValidationException(
                                        L("Operacion.Val.Person.NotFound.1",
                                            personIdentification,
                                            personIdentificationTypeId,
                                            personEmpresaId));
                                }

                                if (!String.IsNullOrWhiteSpace(
                                    model.GetValueOrDefault<string>(
                                        "PersonIntervIdentification")))
                                {
                                    string personIntervIdentification =
                                        model.GetValueOrDefault<string>(
                                            "PersonIntervIdentification");
                                    long personIntervIdentificationTypeId =
                                        model.GetValueOrDefault<long>(
                                            "PersonIntervIdentificationTypeId");
                                    // The intervening person uses its own PersonIntervEmpresaId.
                                    // This overwrites the main person's empresa id, which is no
                                    // longer needed at this point.
                                    personEmpresaId =
                                        model.GetValueOrDefault<int>(
                                            "PersonIntervEmpresaId");
                                    person2 = dapi.GetPerson(
                                        tenantId.Value,
                                        personIntervIdentification,
                                        personIntervIdentificationTypeId,
                                        personEmpresaId);
                                    if (person2 == null || person2.IsDeleted)
                                    {
                                        throw new ValidationException(
                                            L("SosConcesionariosOperacion.Val.Upsert.PersonIntervNotFound.1",
                                                personIntervIdentificationTypeId,
                                                personIntervIdentification,
                                                personEmpresaId));
                                    }
                                }
                            }

                            // Only the main person's modification time is set; the intervening
                            // person, when present, is left as it is.
                            dapi.SetPersonSystemLastModificationTime(
                                person.Id, now);

                            #endregion

                            DateTime? cuentaLastActivity = null;
                            // A cuentaId of 0 means no account was given. The operation insert
                            // checks for this value before adding CuentaId.
                            long cuentaId = 0;
                            // The account is optional and is identified by number, type and
                            // empresa within the tenant. A blank CuentaNumero skips both the
                            // lookup and the LastActivity update.
                            if (!String.IsNullOrWhiteSpace(
                                model.GetValueOrDefault<string>(
                                    "CuentaNumero")))
                            {
                                #region Cuenta Validation ...

                                string cuentaNumero =
                                    model.GetValueOrDefault<string>(
                                        "CuentaNumero");
                                long cuentaTipoId =
                                    model.GetValueOrDefault<long>(
                                        "CuentaTipoId");
                                int cuentaEmpresaId =
                                    model.GetValueOrDefault<int>(
                                        "CuentaEmpresaId");

                                using (DbCommand cmd =
                                    dapi.CreateCommand(
                                        CommandType.Text, -1))
                                {
                                    // Parameterised query filtered by tenant. It returns the
                                    // account Id, its soft-delete flag and LastActivity, which may
                                    // be NULL.
                                    cmd.CommandText =
                                        "SELECT [Id], [IsDeleted], [LastActivity] FROM [Sos].[Cuenta]\r\n" +
                                        "                                                   WHERE [NumeroCuenta] = @p_NumeroCuenta\r\n" +
                                        "                                                     AND [TipoCuentaId] = @p_TipoCuentaId\r\n" +
                                        "                                                     AND [EmpresaId] = @p_EmpresaId\r\n" +
                                        "                                                     AND [TenantId] = @p_TenantId";
                                    // The parameter size is the number's own length; for example,
                                    // a 10-character number is sent as NVarChar(10).
                                    cmd.Parameters.Add(
                                        new SqlParameter(
                                            "@p_NumeroCuenta",
                                            SqlDbType.NVarChar)
                                        {
                                            Value = cuentaNumero,
                                            Size = cuentaNumero.Length
                                        });
                                    cmd.Parameters.Add(
                                        new SqlParameter(
                                            "@p_TipoCuentaId",
                                            SqlDbType.BigInt)
                                        {
                                            Value = cuentaTipoId
                                        });
                                    cmd.Parameters.Add(
                                        new SqlParameter(
                                            "@p_EmpresaId",
                                            SqlDbType.Int)
                                        {
                                            Value = cuentaEmpresaId
                                        });
                                    cmd.Parameters.Add(
                                        new SqlParameter(
                                            "@p_TenantId",
                                            SqlDbType.Int)
                                        {
                                            Value = tenantId.Value
                                        });

                                    using (IDataReader rdr =
                                        dapi.ExecuteReader(cmd))
                                    {
                                        // Only the first returned row is used. A missing row and a
                                        // soft-deleted row both raise the same NotFound message,
                                        // with the same three values.
                                        if (rdr.Read())
                                        {
                                            cuentaId = rdr.GetInt64(0);
                                            if (rdr.GetBoolean(1))
                                            {
                                                throw new ValidationException(
                                                    L("Operacion.Val.Cuenta.NotFound",
                                                        cuentaNumero,
                                                        cuentaTipoId,
                                                        cuentaEmpresaId));
                                            }

                                            // A NULL LastActivity becomes null, and the check
                                            // below treats null as needing an update.
                                            cuentaLastActivity =
                                                rdr.IsDBNull(2)
                                                    ? null
                                                    : rdr.GetDateTime(
                                                        2);
                                        }
                                        else
                                        {
                                            throw new ValidationException(
                                                L("Operacion.Val.Cuenta.NotFound",
                                                    cuentaNumero,
                                                    cuentaTipoId,
                                                    cuentaEmpresaId));
                                        }
                                    }
                                }

                                // LastActivity only moves forward. For example, a stored 10:00
                                // with now at 10:05 is updated to 10:05, while a stored 10:05 with
                                // now at 10:05, or any later stored value, leaves the row
                                // untouched.
                                if (cuentaLastActivity == null ||
                                    cuentaLastActivity < now)
                                {
                                    #region Cuenta LastActivity Update ...

                                    // Targets the account row by Id alone, using the Id just read
                                    // under the tenant filter.
                                    UpdateStatement update =
                                        new UpdateStatement(
                                            new DatabaseObject("Sos",
                                                "Cuenta"));
                                    update.Columns.Add(
                                        new SetColumn("LastActivity",
                                            DataType.DateTime,
                                            now));
                                    update.WhereConditions.Add(
                                        new SearchCondition(
                                            new ValuePredicate(
                                                new PredicateColumn(
                                                    "Id"),
                                                ComparisonOperator.Equals,
                                                cuentaId)));
                                    // Built through the update command builder instead of literal
                                    // SQL, logged with its purpose, then run on the open
                                    // connection.
                                    using (DbCommand cmd =
                                        dapi.UpdateCmdBuilder
                                            .BuildCommand(update))
                                    {
                                        this.Logger
                                            .WriteCommand(cmd,
                                                "Updating cuenta last activity...");
                                        dapi.ExecuteNonQuery(cmd);
                                    }

                                    #endregion
                                }

                                #endregion
                            }
                            // Generated on every attempt, so a retry after a duplicated key gets a
                            // new Id. The tenant id is appended; for example, tenant 7 gives
                            // "<guid>@7". The control row below stores this same value as
                            // OperationId.
                            string ccid = $"{Guid.NewGuid()}@{tenantId}";

                            #region Insert ConcesionariosOperacion ...

                            // The fixed columns come first: the generated Id, tenant, creation
                            // time, creator, and the flag columns, which start false, with
                            // Expansion set to 0.
                            InsertStatement insert =
                                new InsertStatement(
                                    new DatabaseObject("Sos",
                                        "ConcesionariosOperacion"));

                            insert.Columns.Add(
                                new SetColumn("Id",
                                    DataType.VarChar, ccid));

                            insert.Columns.Add(
                                new SetColumn("TenantId",
                                    DataType.Int, tenantId.Value));
                            insert.Columns.Add(
                                new SetColumn("CreationTime",
                                    DataType.DateTime, now));
                            // userId.Value throws if userId is null. The general catch below then
                            // rolls back, logs and rethrows that exception.
                            insert.Columns.Add(
                                new SetColumn("CreatorUserId",
                                    DataType.Long, userId.Value));

                            insert.Columns.Add(
                                new SetColumn("EsManual",
                                    DataType.Bit, false));

                            insert.Columns.Add(
                                new SetColumn("Expansion",
                                    DataType.Int, 0));
                            insert.Columns.Add(
                                new SetColumn("SkipBusinessRules0",
                                    DataType.Bit, false));
                            insert.Columns.Add(
                                new SetColumn("BusinessRules0",
                                    DataType.Bit, false));
                            insert.Columns.Add(
                                new SetColumn("BusinessRules1",
                                    DataType.Bit, false));

                            // Columns read through the model's indexer are always added to the
                            // insert. Columns guarded by HasColumn are added only when the model
                            // has them; otherwise the database fills them as it does for any
                            // omitted column.
                            insert.Columns.Add(
                                new SetColumn("OperacionNro",
                                    DataType.VarChar,
                                    model["OperacionNro"]));
                            insert.Columns.Add(
                                new SetColumn("OperacionTipoId",
                                    DataType.Long,
                                    model["OperacionTipoId"]));
                            insert.Columns.Add(
                                new SetColumn("FechaOperacion",
                                    DataType.DateTime,
                                    model["FechaOperacion"]));
                            insert.Columns.Add(
                                new SetColumn("FechaInformacion",
                                    DataType.DateTime,
                                    model["FechaInformacion"]));

                            // PersonId always comes from the resolved person, not from a model
                            // value.
                            insert.Columns.Add(
                                new SetColumn("PersonId",
                                    DataType.Long,
                                    person.Id));
                            // CuentaId is added only when an account was found, so with no
                            // CuentaNumero the column is left out.
                            if (cuentaId != 0)
                            {
                                insert.Columns.Add(
                                    new SetColumn("CuentaId",
                                        DataType.Long,
                                        cuentaId));
                            }

                            if (model.HasColumn("ProductoId"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("ProductoId",
                                        DataType.Long,
                                        model["ProductoId"]));
                            }

                            insert.Columns.Add(
                                new SetColumn("MonedaOperacionId",
                                    DataType.Long,
                                    model["MonedaOperacionId"]));
                            insert.Columns.Add(
                                new SetColumn(
                                    "MontoMonedaOperacion",
                                    DataType.Decimal,
                                    model["MontoMonedaOperacion"]));
                            insert.Columns.Add(
                                new SetColumn("MontoMonedaLocal",
                                    DataType.Decimal,
                                    model["MontoMonedaLocal"]));
                            // Coeficiente is the only value column here read with
                            // GetValueOrDefault instead of the indexer.
                            insert.Columns.Add(
                                new SetColumn("Coeficiente",
                                    DataType.Double,
                                    model.GetValueOrDefault<double>(
                                        "Coeficiente")));
                            // This same model value is written again as EmpresaOperacionId on the
                            // control row.
                            insert.Columns.Add(
                                new SetColumn(
                                    "EmpresaTransaccionId",
                                    DataType.Int,
                                    model["EmpresaTransaccionId"]));
                            if (model.HasColumn(
                                "SucursalTransaccionId"))
                            {
                                insert.Columns.Add(
                                    new SetColumn(
                                        "SucursalTransaccionId",
                                        DataType.Int,
                                        model["SucursalTransaccionId"]));
                            }

                            // Filled only when an intervening person was resolved above.
                            if (person2 != null)
                            {
                                insert.Columns.Add(
                                    new SetColumn(
                                        "PersonIntervinienteId",
                                        DataType.Long,
                                        person2.Id));
                            }

                            insert.Columns.Add(
                                new SetColumn("Dominio",
                                    DataType.VarChar,
                                    model["Dominio"]));

                            if (model.HasColumn("FechaFactura"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("FechaFactura",
                                        DataType.DateTime,
                                        model["FechaFactura"]));
                            }

                            if (model.HasColumn("NumeroFactura"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("NumeroFactura",
                                        DataType.VarChar,
                                        model["NumeroFactura"]));
                            }

                            if (model.HasColumn("NumeroRecibo"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("NumeroRecibo",
                                        DataType.VarChar,
                                        model["NumeroRecibo"]));
                            }

                            if (model.HasColumn("MontoFactura"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("MontoFactura",
                                        DataType.Decimal,
                                        model["MontoFactura"]));
                            }

                            if (model.HasColumn("MontoCheque"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("MontoCheque",
                                        DataType.Decimal,
                                        model["MontoCheque"]));
                            }

                            if (model.HasColumn("MontoDeposito"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("MontoDeposito",
                                        DataType.Decimal,
                                        model["MontoDeposito"]));
                            }

                            if (model.HasColumn("MontoEfectivo"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("MontoEfectivo",
                                        DataType.Decimal,
                                        model["MontoEfectivo"]));
                            }

                            if (model.HasColumn("MontoFinanciado"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("MontoFinanciado",
                                        DataType.Decimal,
                                        model["MontoFinanciado"]));
                            }

                            if (model.HasColumn("MontoTomaUsado"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("MontoTomaUsado",
                                        DataType.Decimal,
                                        model["MontoTomaUsado"]));
                            }

                            if (model.HasColumn(
                                "MontoTransferencia"))
                            {
                                insert.Columns.Add(
                                    new SetColumn(
                                        "MontoTransferencia",
                                        DataType.Decimal,
                                        model["MontoTransferencia"]));
                            }

                            if (model.HasColumn("Comentarios"))
                            {
                                insert.Columns.Add(
                                    new SetColumn("Comentarios",
                                        DataType.VarChar,
                                        model["Comentarios"]));
                            }

                            // Runs the operation insert before the control row, because the
                            // control row refers to this row's Id.
                            using (DbCommand cmd =
                                dapi.InsertCmdBuilder
                                    .BuildCommand(insert))
                            {
                                this.Logger
                                    .WriteCommand(cmd,
                                        "Inserting operación concecionarios...");
                                dapi.ExecuteNonQuery(cmd);
                            }

                            #endregion

                            #region Insert CaptureBusinessRulesProcessControl ...

                            // The second row is written in the same transaction. It is a control
                            // record that points at the operation through OperationId and
                            // OperationTableName and carries data as BusinessRulesIdentifier. Its
                            // own Id is a separate GUID, also regenerated on each attempt.
                            insert =
                                new InsertStatement(
                                    new DatabaseObject("Sos",
                                        "CaptureBusinessRulesProcessControl"));

                            insert.Columns.Add(
                                new SetColumn("Id",
                                    DataType.VarChar,
                                    $"{Guid.NewGuid()}@{tenantId}"));
                            insert.Columns.Add(
                                new SetColumn("TenantId",
                                    DataType.Int, tenantId.Value));
                            insert.Columns.Add(
                                new SetColumn("CreationTime",
                                    DataType.DateTime, now));

                            insert.Columns.Add(
                                new SetColumn("OperationId",
                                    DataType.VarChar, ccid));
                            insert.Columns.Add(
                                new SetColumn(
                                    "OperationTableName",
                                    DataType.VarChar,
                                    "ConcesionariosOperacion"));
                            insert.Columns.Add(
                                new SetColumn(
                                    "BusinessRulesIdentifier",
                                    DataType.VarChar,
                                    data));

                            insert.Columns.Add(
                                new SetColumn("BusinessRules0",
                                    DataType.Bit, false));
                            insert.Columns.Add(
                                new SetColumn("BusinessRules1",
                                    DataType.Bit, false));

                            insert.Columns.Add(
                                new SetColumn("PersonId",
                                    DataType.Long, person.Id));

                            // Reuses the scratch variable only for this test. A null
                            // EmpresaTransId becomes 0, and any value of 0 or less leaves
                            // EmpresaPersonaId out of the insert.
                            personEmpresaId =
                                person.EmpresaTransId.GetValueOrDefault();
                            if (personEmpresaId > 0)
                            {
                                insert.Columns.Add(
                                    new SetColumn(
                                        "EmpresaPersonaId",
                                        DataType.Int,
                                        person.EmpresaTransId));
                            }

                            // Same rule for SucursalTransId: null, 0 or a negative value omits
                            // SucursalPersonaId.
                            personEmpresaId =
                                person.SucursalTransId
                                    .GetValueOrDefault();
                            if (personEmpresaId > 0)
                            {
                                insert.Columns.Add(
                                    new SetColumn(
                                        "SucursalPersonaId",
                                        DataType.Int,
                                        person.SucursalTransId));
                            }

                            // Uses the same model values as the operation row's
                            // EmpresaTransaccionId and SucursalTransaccionId, and follows the same
                            // HasColumn rule for the sucursal, so both rows agree.
                            insert.Columns.Add(
                                new SetColumn(
                                    "EmpresaOperacionId",
                                    DataType.Int,
                                    model[
                                        "EmpresaTransaccionId"]));
                            if (model.HasColumn(
                                "SucursalTransaccionId"))
                            {
                                insert.Columns.Add(
                                    new SetColumn(
                                        "SucursalOperacionId",
                                        DataType.Int,
                                        model[
                                            "SucursalTransaccionId"]));
                            }

                            // ExecutionId is stored only when IsPresent accepts the given value;
                            // otherwise the column is left out.
                            if (executionId.IsPresent())
                            {
                                insert.Columns.Add(
                                    new SetColumn("ExecutionId",
                                        DataType.VarChar,
                                        executionId));
                            }

                            using (DbCommand cmd =
                                dapi.InsertCmdBuilder
                                    .BuildCommand(insert))
                            {
                                this.Logger
                                    .WriteCommand(cmd,
                                        "Inserting business rules process control record...");
                                dapi.ExecuteNonQuery(cmd);
                            }

                            #endregion

                            // Committing and breaking is the only successful way out of the loop.
                            dapi.CommitTransaction();
                            break; // EXIT AT THIS POINT SIGNAL UPSERT SUCCESS!
                        }
                        catch (ValidationException)
                        {
                            // Validation failures are rolled back and rethrown at once, with no
                            // logging and no retry.
                            dapi.RollbackTransaction();
                            throw;
                        }
                        catch (DuplicatedPrimaryKeyException ex)
                        {
                            dapi.RollbackTransaction();
                            // A DuplicatedPrimaryKeyException from any step of the pass rolls
                            // everything back. It is logged and rethrown only on the last attempt,
                            // when attempt has reached 0.
                            if (attempt == 0)
                            {
                                this.Logger.Error($"Fallo en {this.GetType().FullName}.Upsert", ex);
                                throw;
                            }

                            // Control falls through to the while test. attempt is 1 or 2 here, so
                            // the test holds and the pass repeats with new Ids.
                            this.Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
                        }
                        catch (DataAccessException ex)
                        {
                            // Any other data access error is rolled back, logged and rethrown at
                            // once, with no retry.
                            dapi.RollbackTransaction();
                            this.Logger.Error($"Fallo en {this.GetType().FullName}.Upsert", ex);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any remaining exception, including a null userId, is rolled back,
                            // logged and rethrown. A NotSupportedException that passes through
                            // here is then converted by the outer catch.
                            dapi.RollbackTransaction();
                            this.Logger.Error($"Fallo en {this.GetType().FullName}.Upsert", ex);
                            throw;
                        }
                    } while (attempt > 0);
                }
                finally
                {
                    // Runs after every outcome of the loop, including rethrown exceptions.
                    dapi.CloseConnection();
                }
            }
            catch (NotSupportedException ex)
            {
                // A NotSupportedException from anywhere inside the outer try, even one already
                // logged and rethrown by the inner catch, reaches the caller as a
                // ValidationException with the same message.
                throw new ValidationException(ex.Message);
            }
        }

    }
}
