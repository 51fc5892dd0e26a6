/*
 * Inserts or updates a customer and its person record for one tenant, inside a SQL transaction
 * that is retried on duplicate-key errors. Upsert first calls CacheServiceRequiredData, which
 * loads tenant data into fields the statement builders read later: whether people are shared
 * across empresas, and the dynamic form configuration. It then checks an optional sucursal against
 * its empresa and looks up the person by identification. From the result it inserts a person and a
 * customer, updates the person and inserts or updates the customer, or writes nothing. The four
 * Build methods turn model columns into insert or update statements for People.Person and
 * People.Customer.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Timing;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.People.Customers;

/// <summary>
/// Runs on the tenant side only. As a transient dependency, each resolution gets a new instance, so
/// the fields below last only as long as that instance.
/// </summary>
[MultiTenancySide(MultiTenancySides.Tenant)]
public class CustomerDataServices : DataServices, ITransientDependency
{
	/// <summary>
	/// Guard flag that stays true until CacheServiceRequiredData has run once on this instance. It
	/// is cleared before the lookups begin.
	/// </summary>
	private bool _cacheServiceRequiredData;

	/// <summary>
	/// Decides whether person lookup and person insert ignore EmpresaId. It starts true and is
	/// replaced by the tenant setting only when that setting parses as a boolean.
	/// </summary>
	private bool _spbe;

	/// <summary>
	/// Holds the People.Customer dynamic form configuration loaded by CacheServiceRequiredData. It
	/// is passed to MergeDynamicFormData when customer statements are built, and it may stay null.
	/// </summary>
	private DynamicFormConfigDto _dynFormConfig;

	public CustomerDataServices()
	{
		// The L(...) calls in Upsert resolve their message keys against this source.
		LocalizationSourceName = "People";
		_spbe = true;
		_dynFormConfig = null;
		_cacheServiceRequiredData = true;
	}

	/// <summary>
	/// Loads the sharing setting and the dynamic form configuration in its own unit of work, with
	/// the tenant id set so both lookups run for that tenant. It must run before any Build method,
	/// because those read _dynFormConfig; Upsert calls it first.
	/// </summary>
	private void CacheServiceRequiredData(int tenantId)
	{
		if (!_cacheServiceRequiredData)
		{
			return;
		}
		// Cleared up front, so any later call on the same instance returns at once, even if the
		// loading below throws.
		_cacheServiceRequiredData = false;
		using IUnitOfWorkCompleteHandle unitOfWorkCompleteHandle = UnitOfWorkManager.Begin();
		using (UnitOfWorkManager.Current.SetTenantId(tenantId))
		{
			// A missing setting falls back to "true". A value that TryParse rejects, such as
			// "yes", leaves _spbe at its current value.
			if (bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out var result))
			{
				_spbe = result;
			}
			_dynFormConfig = DynamicFormHelpers.GetConfiguration(tenantId, "People.Customer");
			// Marks a loaded configuration as in use if it is not already. Nothing happens when no
			// configuration exists.
			if (_dynFormConfig != null && !_dynFormConfig.IsInUse)
			{
				DynamicFormHelpers.SetInUse(tenantId, "People.Customer");
			}
			// Completing the handle commits the unit of work, including the SetInUse change.
			// Disposing the handle without Complete would roll it back.
			unitOfWorkCompleteHandle.Complete();
		}
	}

	/// <summary>
	/// Writes the model as a customer. The model must be non-null and tenantId must be present, and
	/// userId must be non-null because the builders read userId.Value. Identification,
	/// IdentificationTypeId, PersonType and Name are taken from the model.
	/// </summary>
	public override void Upsert(int? tenantId, long? userId, IDataModel model, string executionId, string data)
	{
		if (model == null)
		{
			throw new ArgumentNullException("model");
		}
		ThrowHelper.EnsureTenantId(tenantId);
		CacheServiceRequiredData(tenantId.Value);
		// Taken once, before the loop, so the person row, the customer row and every retry share
		// the same timestamp.
		DateTime timestamp = Clock.Now.Truncate();
		// Counts attempts and is decremented at the top of each pass. Pass one leaves 2, pass two
		// leaves 1 and pass three leaves 0, so a duplicate key on the third pass is logged and
		// rethrown instead of retried.
		int retries = 3;
		try
		{
			using SqlServerApi sqlServerApi = GetSqlServerApi(tenantId);
			try
			{
				// The connection is opened once and reused by every attempt, while each attempt
				// starts its own transaction.
				sqlServerApi.OpenConnection();
				do
				{
					retries--;
					sqlServerApi.BeginTransaction();
					// A sucursal given without an empresa is rejected. When both are given, the
					// Commons.Sucursal row must exist, belong to this tenant and carry the same
					// EmpresaId.
					if (model.HasColumn("SucursalTransId"))
					{
						if (!model.HasColumn("EmpresaTransId"))
						{
							throw new ValidationException(L("Customer.Val.MissingEmpresaTransForSucursalTrans"));
						}
						int empresaTransId = model.GetValueOrDefault<int>("EmpresaTransId");
						int sucursalTransId = model.GetValueOrDefault<int>("SucursalTransId");
						using DbCommand sucursalCommand = sqlServerApi.CreateCommand(CommandType.Text);
						sucursalCommand.CommandText = "SELECT [TenantId], [EmpresaId] FROM [Commons].[Sucursal] WHERE [Id] = @p_Id";
						sucursalCommand.Parameters.Add(new SqlParameter("@p_Id", SqlDbType.Int)
						{
							Value = sucursalTransId
						});
						using IDataReader sucursalReader = sqlServerApi.ExecuteReader(sucursalCommand);
						if (sucursalReader.Read())
						{
							// A tenant mismatch reports the same message as a missing row, so both
							// cases read as an unknown code.
							if (sucursalReader.GetInt32(0) != tenantId)
							{
								throw new ValidationException($"Invalid SucursalTransId code: {sucursalTransId}.");
							}
							if (sucursalReader.GetInt32(1) != empresaTransId)
							{
								throw new ValidationException(L("Customer.Val.EmpresaAndSucursalMismatch"));
							}
						}
						else
						{
							throw new ValidationException($"Invalid SucursalTransId code: {sucursalTransId}.");
						}
					}
					try
					{
						string identification = model.GetValueOrDefault<string>("Identification");
						long identificationTypeId = model.GetValueOrDefault<long>("IdentificationTypeId");
						int? empresaId = null;
						Person person;
						// The person is found by identification and type. With sharing on, the
						// lookup passes no empresa; otherwise it is narrowed to the model's
						// EmpresaId, which may be null.
						if (_spbe)
						{
							person = sqlServerApi.GetPerson(tenantId.Value, identification, identificationTypeId, null, true);
						}
						else
						{
							empresaId = model.GetValueOrDefault<int?>("EmpresaId");
							person = sqlServerApi.GetPerson(tenantId.Value, identification, identificationTypeId, empresaId, true);
						}
						// PersonType is read as a byte and cast, so any byte value converts, even
						// one that matches no enum member.
						PersonType personType = (PersonType)model.GetValueOrDefault<byte>("PersonType");
						// When no person matches, a person is inserted, its generated id is read
						// back, and a customer pointing at that id is inserted.
						if (person == null)
						{
							long personId;
							using (DbCommand personInsertCommand = sqlServerApi.InsertCmdBuilder.BuildCommand(BuildPersonInsertStatement(model, tenantId, userId, _spbe, timestamp, identification, identificationTypeId, empresaId)))
							{
								Logger.WriteCommand(personInsertCommand, "Inserting person...");
								personId = sqlServerApi.ExecuteNonQueryAndGetId<long>(personInsertCommand);
							}
							using DbCommand customerInsertCommand = sqlServerApi.InsertCmdBuilder.BuildCommand(BuildCustomerInsertStatement(model, tenantId, userId, timestamp, personType, personId));
							Logger.WriteCommand(customerInsertCommand, "Inserting customer...");
							sqlServerApi.ExecuteNonQuery(customerInsertCommand);
						}
						else
						{
							// A soft-deleted person gets no writes at all, yet the transaction
							// still commits and the loop ends.
							if (!person.IsDeleted)
							{
								using (DbCommand personUpdateCommand = sqlServerApi.UpdateCmdBuilder.BuildCommand(BuildPersonUpdateStatement(model, userId, timestamp, person.Id)))
								{
									Logger.WriteCommand(personUpdateCommand, "Updating person...");
									sqlServerApi.ExecuteNonQuery(personUpdateCommand);
								}
								// A customerId of 0 means no Customer row was found for this
								// person. Only the first row the reader returns is used.
								long customerId = 0L;
								bool customerIsDeleted = false;
								string serializedDynFormData = null;
								using (DbCommand customerSelectCommand = sqlServerApi.CreateCommand(CommandType.Text))
								{
									customerSelectCommand.CommandText = "SELECT [Id], [IsDeleted], [SerializedDynFormData] FROM [People].[Customer] WHERE [PersonId] = @p_PersonId";
									customerSelectCommand.Parameters.Add(new SqlParameter("@p_PersonId", SqlDbType.BigInt)
									{
										Value = person.Id
									});
									using IDataReader customerReader = sqlServerApi.ExecuteReader(customerSelectCommand);
									if (customerReader.Read())
									{
										customerId = customerReader.GetInt64(0);
										customerIsDeleted = customerReader.GetBoolean(1);
										// The stored dynamic form JSON is kept so it can be passed
										// to MergeDynamicFormData together with the model when the
										// customer is updated.
										serializedDynFormData = (customerReader.IsDBNull(2) ? null : customerReader.GetString(2));
									}
								}
								// Inserts when no customer row exists and updates when one exists
								// and is not deleted. A deleted customer row is left as it is.
								if (customerId == 0L)
								{
									using DbCommand customerInsertCommand = sqlServerApi.InsertCmdBuilder.BuildCommand(BuildCustomerInsertStatement(model, tenantId, userId, timestamp, personType, person.Id));
									Logger.WriteCommand(customerInsertCommand, "Inserting customer...");
									sqlServerApi.ExecuteNonQuery(customerInsertCommand);
								}
								else if (!customerIsDeleted)
								{
									using DbCommand customerUpdateCommand = sqlServerApi.UpdateCmdBuilder.BuildCommand(BuildCustomerUpdateStatement(model, userId, timestamp, personType, serializedDynFormData, customerId));
									Logger.WriteCommand(customerUpdateCommand, "Updating customer...");
									sqlServerApi.ExecuteNonQuery(customerUpdateCommand);
								}
							}
						}
						// Commit and break both sit inside the inner try, so only a pass that
						// finishes without throwing leaves the loop through break.
						sqlServerApi.CommitTransaction();
						break;
					}
					catch (ValidationException)
					{
						// Validation failures are rolled back and rethrown without logging or
						// retrying.
						sqlServerApi.RollbackTransaction();
						throw;
					}
					catch (DuplicatedPrimaryKeyException duplicatedKeyException)
					{
						// A duplicate key is rolled back. If attempts remain, the loop starts a
						// new transaction and repeats the whole pass, from the sucursal check
						// through the person lookup.
						sqlServerApi.RollbackTransaction();
						if (retries == 0)
						{
							Logger.Error("Fallo en " + GetType().FullName + ".Upsert", duplicatedKeyException);
							throw;
						}
						Logger.Warn("Duplicated primary key detected re-trying upsert operation.");
					}
					catch (DataAccessException dataAccessException)
					{
						// Any other data access failure is rolled back, logged and rethrown, with
						// no retry.
						sqlServerApi.RollbackTransaction();
						Logger.Error("Fallo en " + GetType().FullName + ".Upsert", dataAccessException);
						throw;
					}
					catch (Exception exception)
					{
						sqlServerApi.RollbackTransaction();
						Logger.Error("Fallo en " + GetType().FullName + ".Upsert", exception);
						throw;
					}
				}
				while (retries > 0);
			}
			finally
			{
				// Runs whether the loop finished, threw or ran out of attempts.
				sqlServerApi.CloseConnection();
			}
		}
		catch (NotSupportedException ex)
		{
			// A NotSupportedException raised anywhere in the block, including while statements are
			// built, reaches the caller as a ValidationException with the same message.
			throw new ValidationException(ex.Message);
		}
	}

	/// <summary>
	/// Builds the People.Customer insert. Optional model columns are copied only when present, so
	/// absent ones get whatever the table supplies. PersonId, the dynamic form data, TenantId,
	/// IsDeleted and the creation audit fields are always set.
	/// </summary>
	private InsertStatement BuildCustomerInsertStatement(IDataModel model, int? tenantId, long? userId, DateTime timestamp, PersonType personType, long personId)
	{
		InsertStatement insertStatement = new InsertStatement(new DatabaseObject("People", "Customer", null));
		insertStatement.Columns.Add(new SetColumn("PersonId", DataType.BigInt, personId));
		// Natural persons get name parts. Any other person type has all four name columns set
		// explicitly to null.
		if (personType == PersonType.Natural)
		{
			// When all four name parts are blank or missing, they are derived from Name: every
			// word except the last becomes PrimerNombre, and the last word becomes
			// ApellidoPaterno.
			if (string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("ApellidoMaterno")) && string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("ApellidoPaterno")) && string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("PrimerNombre")) && string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("SegundoNombre")))
			{
				string name = model.GetValueOrDefault<string>("Name") ?? "";
				string[] fullName = name.SplitAndTrim(' ');
				// For example, Name "Ana María López" splits into three parts, giving PrimerNombre
				// "Ana María" and ApellidoPaterno "López", each passed through Ellipse(150). A
				// one-word Name such as "Ana" takes the branch below.
				if (fullName.Length > 1)
				{
					insertStatement.Columns.Add(new SetColumn("PrimerNombre", DataType.String, string.Join(' ', fullName, 0, fullName.Length - 1).Ellipse(150)));
					insertStatement.Columns.Add(new SetColumn("ApellidoPaterno", DataType.String, fullName[fullName.Length - 1].Ellipse(150)));
				}
				else
				{
					// With one part or none, the original Name string is written, not the split
					// part. A missing Name gives an empty string.
					insertStatement.Columns.Add(new SetColumn("PrimerNombre", DataType.String, name.Ellipse(150)));
				}
			}
			else
			{
				// Otherwise each name part present in the model is copied as given, without the
				// Ellipse(150) used in the derived branch.
				if (model.HasColumn("ApellidoMaterno"))
				{
					insertStatement.Columns.Add(new SetColumn("ApellidoMaterno", DataType.String, model["ApellidoMaterno"]));
				}
				if (model.HasColumn("ApellidoPaterno"))
				{
					insertStatement.Columns.Add(new SetColumn("ApellidoPaterno", DataType.String, model["ApellidoPaterno"]));
				}
				if (model.HasColumn("PrimerNombre"))
				{
					insertStatement.Columns.Add(new SetColumn("PrimerNombre", DataType.String, model["PrimerNombre"]));
				}
				if (model.HasColumn("SegundoNombre"))
				{
					insertStatement.Columns.Add(new SetColumn("SegundoNombre", DataType.String, model["SegundoNombre"]));
				}
			}
		}
		else
		{
			insertStatement.Columns.Add(new SetColumn("ApellidoMaterno", DataType.String, null));
			insertStatement.Columns.Add(new SetColumn("ApellidoPaterno", DataType.String, null));
			insertStatement.Columns.Add(new SetColumn("PrimerNombre", DataType.String, null));
			insertStatement.Columns.Add(new SetColumn("SegundoNombre", DataType.String, null));
		}
		if (model.HasColumn("FechaNacimiento"))
		{
			insertStatement.Columns.Add(new SetColumn("FechaNacimiento", DataType.DateTime2, model["FechaNacimiento"]));
		}
		if (model.HasColumn("LugarNacimiento"))
		{
			insertStatement.Columns.Add(new SetColumn("LugarNacimiento", DataType.String, model["LugarNacimiento"]));
		}
		if (model.HasColumn("NacionalidadId"))
		{
			insertStatement.Columns.Add(new SetColumn("NacionalidadId", DataType.BigInt, model["NacionalidadId"]));
		}
		if (model.HasColumn("SexoId"))
		{
			insertStatement.Columns.Add(new SetColumn("SexoId", DataType.BigInt, model["SexoId"]));
		}
		if (model.HasColumn("EsPep"))
		{
			insertStatement.Columns.Add(new SetColumn("EsPep", DataType.Boolean, model["EsPep"]));
		}
		if (model.HasColumn("PepPaisId"))
		{
			insertStatement.Columns.Add(new SetColumn("PepPaisId", DataType.BigInt, model["PepPaisId"]));
		}
		if (model.HasColumn("PepCargo"))
		{
			insertStatement.Columns.Add(new SetColumn("PepCargo", DataType.String, model["PepCargo"]));
		}
		if (model.HasColumn("PepOrganismo"))
		{
			insertStatement.Columns.Add(new SetColumn("PepOrganismo", DataType.String, model["PepOrganismo"]));
		}
		if (model.HasColumn("EstadoCivilId"))
		{
			insertStatement.Columns.Add(new SetColumn("EstadoCivilId", DataType.BigInt, model["EstadoCivilId"]));
		}
		if (model.HasColumn("OcupacionId"))
		{
			insertStatement.Columns.Add(new SetColumn("OcupacionId", DataType.BigInt, model["OcupacionId"]));
		}
		if (model.HasColumn("CondicionLaboralId"))
		{
			insertStatement.Columns.Add(new SetColumn("CondicionLaboralId", DataType.BigInt, model["CondicionLaboralId"]));
		}
		if (model.HasColumn("FechaConstitucionSociedad"))
		{
			insertStatement.Columns.Add(new SetColumn("FechaConstitucionSociedad", DataType.DateTime2, model["FechaConstitucionSociedad"]));
		}
		if (model.HasColumn("FechaInscripcion"))
		{
			insertStatement.Columns.Add(new SetColumn("FechaInscripcion", DataType.DateTime2, model["FechaInscripcion"]));
		}
		if (model.HasColumn("NumeroInscripcion"))
		{
			insertStatement.Columns.Add(new SetColumn("NumeroInscripcion", DataType.String, model["NumeroInscripcion"]));
		}
		if (model.HasColumn("FormaJuridicaId"))
		{
			insertStatement.Columns.Add(new SetColumn("FormaJuridicaId", DataType.BigInt, model["FormaJuridicaId"]));
		}
		if (model.HasColumn("Email1"))
		{
			insertStatement.Columns.Add(new SetColumn("Email1", DataType.String, model["Email1"]));
		}
		if (model.HasColumn("Email2"))
		{
			insertStatement.Columns.Add(new SetColumn("Email2", DataType.String, model["Email2"]));
		}
		if (model.HasColumn("Phone1"))
		{
			insertStatement.Columns.Add(new SetColumn("Phone1", DataType.String, model["Phone1"]));
		}
		if (model.HasColumn("Phone2"))
		{
			insertStatement.Columns.Add(new SetColumn("Phone2", DataType.String, model["Phone2"]));
		}
		if (model.HasColumn("EsSujetoObligado"))
		{
			insertStatement.Columns.Add(new SetColumn("EsSujetoObligado", DataType.Boolean, model["EsSujetoObligado"]));
		}
		if (model.HasColumn("TipoSujetoObligadoId"))
		{
			insertStatement.Columns.Add(new SetColumn("TipoSujetoObligadoId", DataType.BigInt, model["TipoSujetoObligadoId"]));
		}
		if (model.HasColumn("ActividadId"))
		{
			insertStatement.Columns.Add(new SetColumn("ActividadId", DataType.BigInt, model["ActividadId"]));
		}
		if (model.HasColumn("CondicionFiscalId"))
		{
			insertStatement.Columns.Add(new SetColumn("CondicionFiscalId", DataType.BigInt, model["CondicionFiscalId"]));
		}
		if (model.HasColumn("FechaIngreso"))
		{
			insertStatement.Columns.Add(new SetColumn("FechaIngreso", DataType.DateTime2, model["FechaIngreso"]));
		}
		if (model.HasColumn("OficialCuentaUserId"))
		{
			insertStatement.Columns.Add(new SetColumn("OficialCuentaUserId", DataType.BigInt, model["OficialCuentaUserId"]));
		}
		if (model.HasColumn("CanalOperacionId"))
		{
			insertStatement.Columns.Add(new SetColumn("CanalOperacionId", DataType.BigInt, model["CanalOperacionId"]));
		}
		if (model.HasColumn("PerfilInversorId"))
		{
			insertStatement.Columns.Add(new SetColumn("PerfilInversorId", DataType.BigInt, model["PerfilInversorId"]));
		}
		if (model.HasColumn("PerfilTransaccional"))
		{
			insertStatement.Columns.Add(new SetColumn("PerfilTransaccional", DataType.Decimal, model["PerfilTransaccional"]));
		}
		if (model.HasColumn("PerfilDocumental"))
		{
			insertStatement.Columns.Add(new SetColumn("PerfilDocumental", DataType.Decimal, model["PerfilDocumental"]));
		}
		// Always written. MergeDynamicFormData gets no stored JSON here because the row is new,
		// and its result is serialized.
		insertStatement.Columns.Add(new SetColumn("SerializedDynFormData", DataType.Json, DynamicFormHelpers.MergeDynamicFormData(_dynFormConfig, null, model).Serialize()));
		insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId.Value));
		// IsDeleted is passed as the integer 0 for a Boolean column.
		insertStatement.Columns.Add(new SetColumn("IsDeleted", DataType.Boolean, 0));
		insertStatement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime2, timestamp));
		// userId.Value throws InvalidOperationException when userId is null, so the insert needs a
		// caller id.
		insertStatement.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, userId.Value));
		return insertStatement;
	}

	/// <summary>
	/// Builds the UPDATE for one People.Customer row, keyed by customerId. It follows the same name
	/// and optional-column rules as the insert. It sets no PersonId, TenantId or creation fields,
	/// and unlike the insert it does not write OficialCuentaUserId, so those keep their stored
	/// values.
	/// </summary>
	private UpdateStatement BuildCustomerUpdateStatement(IDataModel model, long? userId, DateTime timestamp, PersonType personType, string serializedDynFormData, long customerId)
	{
		UpdateStatement updateStatement = new UpdateStatement(new DatabaseObject("People", "Customer", null));
		if (personType == PersonType.Natural)
		{
			// Same derivation as on insert. That branch does not write ApellidoMaterno or
			// SegundoNombre, so an update from a bare Name leaves their stored values unchanged.
			if (string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("ApellidoMaterno")) && string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("ApellidoPaterno")) && string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("PrimerNombre")) && string.IsNullOrWhiteSpace(model.GetValueOrDefault<string>("SegundoNombre")))
			{
				string name = model.GetValueOrDefault<string>("Name") ?? "";
				string[] fullName = name.SplitAndTrim(' ');
				if (fullName.Length > 1)
				{
					updateStatement.Columns.Add(new SetColumn("PrimerNombre", DataType.String, string.Join(' ', fullName, 0, fullName.Length - 1).Ellipse(150)));
					updateStatement.Columns.Add(new SetColumn("ApellidoPaterno", DataType.String, fullName[fullName.Length - 1].Ellipse(150)));
				}
				else
				{
					updateStatement.Columns.Add(new SetColumn("PrimerNombre", DataType.String, name.Ellipse(150)));
				}
			}
			else
			{
				if (model.HasColumn("ApellidoMaterno"))
				{
					updateStatement.Columns.Add(new SetColumn("ApellidoMaterno", DataType.String, model["ApellidoMaterno"]));
				}
				if (model.HasColumn("ApellidoPaterno"))
				{
					updateStatement.Columns.Add(new SetColumn("ApellidoPaterno", DataType.String, model["ApellidoPaterno"]));
				}
				if (model.HasColumn("PrimerNombre"))
				{
					updateStatement.Columns.Add(new SetColumn("PrimerNombre", DataType.String, model["PrimerNombre"]));
				}
				if (model.HasColumn("SegundoNombre"))
				{
					updateStatement.Columns.Add(new SetColumn("SegundoNombre", DataType.String, model["SegundoNombre"]));
				}
			}
		}
		else
		{
			// Non-natural types clear any name parts stored earlier, for example after the
			// person's type has changed, since PersonType is updated on the person row.
			updateStatement.Columns.Add(new SetColumn("ApellidoMaterno", DataType.String, null));
			updateStatement.Columns.Add(new SetColumn("ApellidoPaterno", DataType.String, null));
			updateStatement.Columns.Add(new SetColumn("PrimerNombre", DataType.String, null));
			updateStatement.Columns.Add(new SetColumn("SegundoNombre", DataType.String, null));
		}
		if (model.HasColumn("FechaNacimiento"))
		{
			updateStatement.Columns.Add(new SetColumn("FechaNacimiento", DataType.DateTime2, model["FechaNacimiento"]));
		}
		if (model.HasColumn("LugarNacimiento"))
		{
			updateStatement.Columns.Add(new SetColumn("LugarNacimiento", DataType.String, model["LugarNacimiento"]));
		}
		if (model.HasColumn("NacionalidadId"))
		{
			updateStatement.Columns.Add(new SetColumn("NacionalidadId", DataType.BigInt, model["NacionalidadId"]));
		}
		if (model.HasColumn("SexoId"))
		{
			updateStatement.Columns.Add(new SetColumn("SexoId", DataType.BigInt, model["SexoId"]));
		}
		if (model.HasColumn("EsPep"))
		{
			updateStatement.Columns.Add(new SetColumn("EsPep", DataType.Boolean, model["EsPep"]));
		}
		if (model.HasColumn("PepPaisId"))
		{
			updateStatement.Columns.Add(new SetColumn("PepPaisId", DataType.BigInt, model["PepPaisId"]));
		}
		if (model.HasColumn("PepCargo"))
		{
			updateStatement.Columns.Add(new SetColumn("PepCargo", DataType.String, model["PepCargo"]));
		}
		if (model.HasColumn("PepOrganismo"))
		{
			updateStatement.Columns.Add(new SetColumn("PepOrganismo", DataType.String, model["PepOrganismo"]));
		}
		if (model.HasColumn("EstadoCivilId"))
		{
			updateStatement.Columns.Add(new SetColumn("EstadoCivilId", DataType.BigInt, model["EstadoCivilId"]));
		}
		if (model.HasColumn("OcupacionId"))
		{
			updateStatement.Columns.Add(new SetColumn("OcupacionId", DataType.BigInt, model["OcupacionId"]));
		}
		if (model.HasColumn("CondicionLaboralId"))
		{
			updateStatement.Columns.Add(new SetColumn("CondicionLaboralId", DataType.BigInt, model["CondicionLaboralId"]));
		}
		if (model.HasColumn("FechaConstitucionSociedad"))
		{
			updateStatement.Columns.Add(new SetColumn("FechaConstitucionSociedad", DataType.DateTime2, model["FechaConstitucionSociedad"]));
		}
		if (model.HasColumn("FechaInscripcion"))
		{
			updateStatement.Columns.Add(new SetColumn("FechaInscripcion", DataType.DateTime2, model["FechaInscripcion"]));
		}
		if (model.HasColumn("NumeroInscripcion"))
		{
			updateStatement.Columns.Add(new SetColumn("NumeroInscripcion", DataType.String, model["NumeroInscripcion"]));
		}
		if (model.HasColumn("FormaJuridicaId"))
		{
			updateStatement.Columns.Add(new SetColumn("FormaJuridicaId", DataType.BigInt, model["FormaJuridicaId"]));
		}
		if (model.HasColumn("Email1"))
		{
			updateStatement.Columns.Add(new SetColumn("Email1", DataType.String, model["Email1"]));
		}
		if (model.HasColumn("Email2"))
		{
			updateStatement.Columns.Add(new SetColumn("Email2", DataType.String, model["Email2"]));
		}
		if (model.HasColumn("Phone1"))
		{
			updateStatement.Columns.Add(new SetColumn("Phone1", DataType.String, model["Phone1"]));
		}
		if (model.HasColumn("Phone2"))
		{
			updateStatement.Columns.Add(new SetColumn("Phone2", DataType.String, model["Phone2"]));
		}
		if (model.HasColumn("EsSujetoObligado"))
		{
			updateStatement.Columns.Add(new SetColumn("EsSujetoObligado", DataType.Boolean, model["EsSujetoObligado"]));
		}
		if (model.HasColumn("TipoSujetoObligadoId"))
		{
			updateStatement.Columns.Add(new SetColumn("TipoSujetoObligadoId", DataType.BigInt, model["TipoSujetoObligadoId"]));
		}
		if (model.HasColumn("ActividadId"))
		{
			updateStatement.Columns.Add(new SetColumn("ActividadId", DataType.BigInt, model["ActividadId"]));
		}
		if (model.HasColumn("CondicionFiscalId"))
		{
			updateStatement.Columns.Add(new SetColumn("CondicionFiscalId", DataType.BigInt, model["CondicionFiscalId"]));
		}
		if (model.HasColumn("FechaIngreso"))
		{
			updateStatement.Columns.Add(new SetColumn("FechaIngreso", DataType.DateTime2, model["FechaIngreso"]));
		}
		if (model.HasColumn("CanalOperacionId"))
		{
			updateStatement.Columns.Add(new SetColumn("CanalOperacionId", DataType.BigInt, model["CanalOperacionId"]));
		}
		if (model.HasColumn("PerfilInversorId"))
		{
			updateStatement.Columns.Add(new SetColumn("PerfilInversorId", DataType.BigInt, model["PerfilInversorId"]));
		}
		if (model.HasColumn("PerfilTransaccional"))
		{
			updateStatement.Columns.Add(new SetColumn("PerfilTransaccional", DataType.Decimal, model["PerfilTransaccional"]));
		}
		if (model.HasColumn("PerfilDocumental"))
		{
			updateStatement.Columns.Add(new SetColumn("PerfilDocumental", DataType.Decimal, model["PerfilDocumental"]));
		}
		// The stored JSON read in Upsert is passed to MergeDynamicFormData with the model, and the
		// serialized result replaces the column.
		updateStatement.Columns.Add(new SetColumn("SerializedDynFormData", DataType.Json, DynamicFormHelpers.MergeDynamicFormData(_dynFormConfig, serializedDynFormData, model).Serialize()));
		updateStatement.Columns.Add(new SetColumn("LastModificationTime", DataType.DateTime2, timestamp));
		// The audit fields use the same timestamp as the person update in the same pass.
		updateStatement.Columns.Add(new SetColumn("LastModifierUserId", DataType.BigInt, userId.Value));
		((Statement)updateStatement).WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.Equals, customerId)));
		return updateStatement;
	}

	/// <summary>
	/// Builds the People.Person insert whose generated id Upsert reads back. idn, idt and emp are
	/// the identification, type and empresa values already used for the person lookup.
	/// </summary>
	private InsertStatement BuildPersonInsertStatement(IDataModel model, int? tenantId, long? userId, bool spbe, DateTime timestamp, string idn, long idt, int? emp)
	{
		InsertStatement insertStatement = new InsertStatement(new DatabaseObject("People", "Person", null));
		// AutonumericColumn is added first, and Upsert reads the new id through
		// ExecuteNonQueryAndGetId.
		insertStatement.Columns.Add(new AutonumericColumn());
		insertStatement.Columns.Add(new SetColumn("Identification", DataType.String, idn));
		insertStatement.Columns.Add(new SetColumn("IdentificationTypeId", DataType.BigInt, idt));
		// EmpresaId is stored only when people are not shared across empresas, matching the
		// narrowed lookup. emp may be null.
		if (!spbe)
		{
			insertStatement.Columns.Add(new SetColumn("EmpresaId", DataType.Int, emp));
		}
		// Name and PersonType are read through the indexer without a HasColumn check, so they are
		// always written.
		insertStatement.Columns.Add(new SetColumn("Name", DataType.String, model["Name"]));
		insertStatement.Columns.Add(new SetColumn("PersonType", DataType.Byte, model["PersonType"]));
		if (model.HasColumn("IdTributaria"))
		{
			insertStatement.Columns.Add(new SetColumn("IdTributaria", DataType.String, model["IdTributaria"]));
		}
		if (model.HasColumn("EmpresaTransId"))
		{
			insertStatement.Columns.Add(new SetColumn("EmpresaTransId", DataType.Int, model["EmpresaTransId"]));
		}
		if (model.HasColumn("SucursalTransId"))
		{
			insertStatement.Columns.Add(new SetColumn("SucursalTransId", DataType.Int, model["SucursalTransId"]));
		}
		insertStatement.Columns.Add(new SetColumn("TenantId", DataType.Int, tenantId.Value));
		insertStatement.Columns.Add(new SetColumn("IsDeleted", DataType.Boolean, 0));
		insertStatement.Columns.Add(new SetColumn("CreationTime", DataType.DateTime2, timestamp));
		insertStatement.Columns.Add(new SetColumn("CreatorUserId", DataType.BigInt, userId.Value));
		return insertStatement;
	}

	/// <summary>
	/// Builds the UPDATE for an existing, non-deleted People.Person row. It does not change
	/// identification, type, empresa or tenant, since the row was found by them. It writes Name,
	/// PersonType, the optional IdTributaria, EmpresaTransId and SucursalTransId columns, and the
	/// modification audit fields.
	/// </summary>
	private UpdateStatement BuildPersonUpdateStatement(IDataModel model, long? userId, DateTime timestamp, long personId)
	{
		UpdateStatement updateStatement = new UpdateStatement(new DatabaseObject("People", "Person", null));
		updateStatement.Columns.Add(new SetColumn("Name", DataType.String, model["Name"]));
		updateStatement.Columns.Add(new SetColumn("PersonType", DataType.Byte, model["PersonType"]));
		if (model.HasColumn("IdTributaria"))
		{
			updateStatement.Columns.Add(new SetColumn("IdTributaria", DataType.String, model["IdTributaria"]));
		}
		if (model.HasColumn("EmpresaTransId"))
		{
			updateStatement.Columns.Add(new SetColumn("EmpresaTransId", DataType.Int, model["EmpresaTransId"]));
		}
		if (model.HasColumn("SucursalTransId"))
		{
			updateStatement.Columns.Add(new SetColumn("SucursalTransId", DataType.Int, model["SucursalTransId"]));
		}
		updateStatement.Columns.Add(new SetColumn("LastModificationTime", DataType.DateTime2, timestamp));
		// As in the other builders, a null userId makes userId.Value throw before any SQL is
		// built.
		updateStatement.Columns.Add(new SetColumn("LastModifierUserId", DataType.BigInt, userId.Value));
		((Statement)updateStatement).WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.BigInt), ComparisonOperator.Equals, personId)));
		return updateStatement;
	}
}
