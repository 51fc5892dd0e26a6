/*
 * Describes the tables of the People schema as Repository objects, each with its columns,
 * captions, key positions and validation, and serves them by name or as a list sorted by display
 * name. GetRepositoryAsync and GetRepositoriesAsync both call Initialize, which fills
 * _repositories on the first call by running each TryInitialize_ builder in a set order and
 * keeping only those that return true. Initialize reads the tenant's SharePeopleBetweenEmpresas
 * setting once and passes it to the person builder and the capture-only builders, which add an
 * EmpresaId column when sharing is off. The customer and supplier builders also append columns
 * defined by dynamic forms. The two output builders get those forms through GetDynamicFormConfig
 * and its per-tenant cache, while the two capture-only builders pass the tenant id straight to the
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.DynamicForms;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// The ABP unit-of-work attribute and the ITransientDependency marker control how the framework
    /// scopes and creates this provider. As a transient dependency, each resolution yields a new
    /// instance. The lazily built repository list and the form-configuration cache therefore last
    /// only as long as the instance that holds them.
    /// </summary>
    [Abp.Domain.Uow.UnitOfWork]
    public class PeopleRepositoryProvider : RepositoryProvider, Abp.Dependency.ITransientDependency
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public PeopleRepositoryProvider()
        {
            // Every L() call in this class, including the captions built inside the TryInitialize_
            // methods, resolves its key against the "People" source set here. It is assigned in
            // the constructor so that it is in place before Initialize can run.
            LocalizationSourceName = "People";

            // Initialize treats a null list as "not built yet". Leaving it null here defers all
            // column building to the first Get call, which is also the first point where a tenant
            // id is known.
            _repositories = null;
            // Maps a tenant id to the full array of form configurations read for that tenant. 32
            // is only the starting capacity, and the dictionary grows past it. Entries are added
            // by GetDynamicFormConfig and never removed in this class.
            _dynamicFormConfigCache = new Dictionary<int, DynamicFormConfigDto[]>(32);
        }

        /// <summary>
        /// Caption.
        /// </summary>
        public override string Caption { get { return L("App.PeopleModule.Providers.PeopleRepositoryProvider"); } }

        /// <summary>
        /// Dynamic form configuration for the entity name
        /// </summary>
        private DynamicFormConfigDto GetDynamicFormConfig(int? tenantId, string entityName)
        {
            // tenantId.Value throws InvalidOperationException for a null id. Both callers pass a
            // plain int, so the nullable only widens it. The first request for a tenant loads all
            // of that tenant's configurations in one call, and later requests for any entity name
            // reuse that array.
            if (!_dynamicFormConfigCache.ContainsKey(tenantId.Value))
            {
                // Stores the whole array, not the filtered result. When the supplier builder asks
                // later in the same Initialize pass, it filters the cached array for
                // People.Supplier instead of reloading.
                _dynamicFormConfigCache[tenantId.Value] = DynamicFormHelpers.GetConfigurations(tenantId.Value);
            }

            // Filters to the entity name, sorts by Version descending and takes the first entry.
            // For example, People.Customer entries with versions 1, 3 and 2 yield version 3.
            // OrderByDescending is stable, so when two entries share the top version, the one
            // earlier in the array wins. With no matching entry, FirstOrDefault returns null, and
            // the caller passes that null on unchanged.
            return _dynamicFormConfigCache[tenantId.Value]
                .Where(x => { return x.EntityName == entityName; })
                .OrderByDescending(p => { return p.Version; })
                .FirstOrDefault();
        }

        /// <summary>
        /// Retrieves a repository based on the provided parameters.
        /// </summary>
        /// <param name="tenantId">The ID of the tenant.</param>
        /// <param name="name">The name of the repository.</param>
        /// <returns>The repository with the specified name.</returns>
        public override Task<Repository> GetRepositoryAsync(int? tenantId, string name)
        {
            // Runs before Initialize so the tenant id is checked before anything is built. If a
            // null id got past this check, tenantId.Value on the next line would throw
            // InvalidOperationException.
            ThrowHelper.EnsureTenantId(tenantId);
            // Builds the list only on the first call made on this instance. A later call with a
            // different tenantId reuses the list built for the first tenant, including its
            // setting-dependent EmpresaId columns and its form columns.
            Initialize(tenantId.Value);

            // Compares Name with ==, which is exact and case-sensitive, so People.Customer and
            // People.Customer.Output are separate matches. An unknown name gives a completed task
            // holding null, not an exception. All work runs synchronously before Task.FromResult
            // wraps the result.
            return Task.FromResult(_repositories.FirstOrDefault(x => { return x.Name == name; }));
        }

        /// <summary>
        /// Retrieves the repositories for a specific tenant.
        /// </summary>
        /// <param name="tenantId">The ID of the tenant.</param>
        /// <returns>A collection of repositories for the specified tenant.</returns>
        public override Task<IEnumerable<Repository>> GetRepositoriesAsync(int? tenantId)
        {
            // Uses the same tenant check and lazy build as GetRepositoryAsync. The two methods
            // share one list, so whichever of them is called first decides its contents.
            ThrowHelper.EnsureTenantId(tenantId);
            Initialize(tenantId.Value);

            // OrderBy on the localized DisplayName uses the current culture's string comparison,
            // so the order can change with the UI language. The sort is stable.
            // People.Customer.Output and People.Customer use the same caption key, so they end up
            // next to each other with Output first, because Initialize adds Output third and
            // Customer ninth. The OrderBy query is deferred and runs over _repositories only when
            // the caller enumerates it.
            return Task.FromResult(_repositories.OrderBy(x => { return x.DisplayName; }).AsEnumerable());
        }

        /// <summary>
        /// Determines whether the people should be shared between empresas.
        /// </summary>
        /// <param name="tenantId">The ID of the tenant.</param>
        /// <returns>True if the people should be shared between empresas, otherwise false.</returns>
        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            // A null setting value is replaced by "true" before parsing. bool.TryParse accepts
            // "true" and "false" in any letter case, with surrounding whitespace allowed. For
            // example, "False" gives false, a null value gives true, and "no" fails to parse and
            // falls through to the final return.
            if (bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out var shareBetweenEmpresas))
            {
                // Only a successfully parsed "false" turns sharing off.
                return shareBetweenEmpresas;
            }

            // Text that does not parse is treated like a missing setting: people are shared and no
            // EmpresaId columns are added.
            return true;
        }

        /// <summary>
        /// Initializes the PeopleRepositoryProvider with the specified tenant ID.
        /// </summary>
        /// <param name="tenantId">The ID of the tenant.</param>
        private void Initialize(int tenantId)
        {
            // This null check is the only guard on the build. The list is assigned on the next
            // line, before any repository is added. An exception thrown later in this block, for
            // example from the settings read, therefore leaves a non-null list with only the
            // entries added so far, and later calls take it as already built.
            if (_repositories == null)
            {
                // A capacity of 32 leaves room for the twelve builders below; it is not a limit on
                // the list.
                _repositories = new List<Repository>(32);

                // Every builder below reuses this one out variable. Each TryInitialize_ method
                // assigns it on both paths, so after a false result it is null and is never added.
                Repository repository;

                // Read once per build and passed to the person builder and the five capture-only
                // builders. All six therefore agree on whether the EmpresaId column is present.
                bool spbe = GetSharePeopleBetweenEmpresas(tenantId);

                // The call order below sets the list order. GetRepositoryAsync does not rely on
                // that order, since all twelve names are distinct, but GetRepositoriesAsync uses
                // it to break DisplayName ties. A builder that returns false is skipped and the
                // builders after it still run.
                if (TryInitialize_PeopleCorporateStructure(out repository))
                {
                    _repositories.Add(repository);
                }

                if (TryInitialize_PeopleCustomerDocumentRepository(out repository))
                {
                    _repositories.Add(repository);
                }

                // Third in order and the first builder to call GetDynamicFormConfig, so this call
                // normally loads the tenant's form configurations into the cache.
                if (TryInitialize_PeopleCustomerOutputRepository(tenantId, out repository))
                {
                    _repositories.Add(repository);
                }

                if (TryInitialize_PeopleDomicilioRepository(out repository))
                {
                    _repositories.Add(repository);
                }

                if (TryInitialize_PeopleIdentificationTypeRepository(out repository))
                {
                    _repositories.Add(repository);
                }

                // The Person description depends on spbe even though it is not a capture-only
                // variant, so its key columns change with the sharing setting.
                if (TryInitialize_PeoplePersonRepository(spbe, out repository))
                {
                    _repositories.Add(repository);
                }

                // When the customer output builder got as far as its form lookup, the tenant's
                // configurations are already cached, and this call only filters them for
                // People.Supplier.
                if (TryInitialize_PeopleSupplierRepository(tenantId, out repository))
                {
                    _repositories.Add(repository);
                }

                // From here on, each builder marks its repository CanBeImported and takes spbe to
                // decide whether an EmpresaId column is inserted.
                if (TryInitialize_PeopleCorporateStructureCaptureOnly(spbe, out repository))
                {
                    _repositories.Add(repository);
                }

                // Takes tenantId for the AddControlsAsColumns overload that receives the tenant id
                // directly, so it does not use _dynamicFormConfigCache. The supplier capture-only
                // builder at the end works the same way.
                if (TryInitialize_PeopleCustomerCaptureOnlyRepository(tenantId, spbe, out repository))
                {
                    _repositories.Add(repository);
                }

                if (TryInitialize_PeopleDomicilioCaptureOnlyRepository(spbe, out repository))
                {
                    _repositories.Add(repository);
                }

                if (TryInitialize_PeoplePersonActividadCaptureOnlyRepository(spbe, out repository))
                {
                    _repositories.Add(repository);
                }

                if (TryInitialize_PeopleSupplierCaptureOnlyRepository(tenantId, spbe, out repository))
                {
                    _repositories.Add(repository);
                }
            }
        }

        /// <summary>
        /// Attempts to initialize the People Corporate Structure repository.
        /// </summary>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeopleCorporateStructure(out Repository repository)
        {
            // Every builder follows the same pattern: it builds the repository inside a try block,
            // and on any exception it sets the out value to null and returns false. A failing
            // caption lookup, column setter or helper call therefore drops only that one
            // repository and never reaches the caller.
            try
            {
                // Uses the same Schema, TableOrViewName and Alias as the capture-only variant
                // built later, but a different Name, so both can be in the list and both can be
                // found by name. Its empty Categories and unset CanBeImported separate it from
                // that importable variant.
                repository = new Repository() { Name = "People.CorporateStructure", DisplayName = L("CorporateStructure.Caption"), Alias = "PeopleCorporateStructure", Schema = "People", TableOrViewName = "CorporateStructure", Categories = "" };

                // PersonaJuridicaId and RelatedPersonId both carry InformationKind "PersonId", so
                // a lookup by that tag finds two columns here. In People.Supplier each tag appears
                // once. Internal columns (Id, TenantId, ParentId and the audit set) use their raw
                // column name as Name, while visible columns get localized captions.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = L("CorporateStructure.PersonaJuridicaId.Caption"), ColumnName = "PersonaJuridicaId", DataType = Peltafen.Compliance.Data.DataType.Number, InformationKind = "PersonId", Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = L("CorporateStructure.RelatedPersonId.Caption"), ColumnName = "RelatedPersonId", DataType = Peltafen.Compliance.Data.DataType.Number, InformationKind = "PersonId", Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = "ParentId", ColumnName = "ParentId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.TipoNominaId.Caption"), ColumnName = "TipoNominaId", DataType = Peltafen.Compliance.Data.DataType.Number, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = L("CorporateStructure.CantidadCuotas.Caption"), ColumnName = "CantidadCuotas", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.CantidadAcciones.Caption"), ColumnName = "CantidadAcciones", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.PorcentajeAcciones.Caption"), ColumnName = "PorcentajeAcciones", DataType = Peltafen.Compliance.Data.DataType.Decimal, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.PorcentajeCapital.Caption"), ColumnName = "PorcentajeCapital", DataType = Peltafen.Compliance.Data.DataType.Decimal, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.PorcentajeVotos.Caption"), ColumnName = "PorcentajeVotos", DataType = Peltafen.Compliance.Data.DataType.Decimal, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.TipoPersonaControlanteId.Caption"), ColumnName = "TipoPersonaControlanteId", DataType = Peltafen.Compliance.Data.DataType.Number, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.TipoSociedadId.Caption"), ColumnName = "TipoSociedadId", DataType = Peltafen.Compliance.Data.DataType.Number, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.TipoSocioId.Caption"), ColumnName = "TipoSocioId", DataType = Peltafen.Compliance.Data.DataType.Number, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.TipoRelacionId.Caption"), ColumnName = "TipoRelacionId", DataType = Peltafen.Compliance.Data.DataType.Number, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.DeclaracionFacta.Caption"), ColumnName = "DeclaracionFacta", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.DeclaracionSsoo.Caption"), ColumnName = "DeclaracionSsoo", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.DeclaracionCrs.Caption"), ColumnName = "DeclaracionCrs", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.DeclaracionPep.Caption"), ColumnName = "DeclaracionPep", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.LugarEstablecimiento.Caption"), ColumnName = "LugarEstablecimiento", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.CotizaEnBolsa.Caption"), ColumnName = "CotizaEnBolsa", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.ResidenciaDistintasJurisdicciones.Caption"), ColumnName = "ResidenciaDistintasJurisdicciones", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsNullable = true },
                    new RepositoryColumn() { Name = L("CorporateStructure.Comentarios.Caption"), ColumnName = "Comentarios", DataType = Peltafen.Compliance.Data.DataType.FullText, IsNullable = true },

                    new RepositoryColumn() { Name = "CreationTime", ColumnName = "CreationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true },
                    new RepositoryColumn() { Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "DeletionTime", ColumnName = "DeletionTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true },
                };
            }
            catch
            {
                // C# requires the out parameter to be assigned on this path as well. Setting it to
                // null keeps a partly built repository from reaching Initialize.
                repository = null;
                // Initialize reads false only as "skip this repository". Nothing in this catch
                // logs or rethrows the exception.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Corporate Structure CaptureOnly repository.
        /// </summary>
        /// <param name="spbe">Specifies whether the "Share People Between Empresas" option is enabled.</param>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeopleCorporateStructureCaptureOnly(bool spbe, out Repository repository)
        {
            try
            {
                // Uses the same table and alias as People.CorporateStructure. CanBeImported and
                // the non-empty Categories mark this variant as the one used for import.
                repository = new Repository() { Name = "People.CorporateStructure.CaptureOnly", DisplayName = L("CorporateStructure.Caption.CaptureOnly"), Alias = "PeopleCorporateStructure", Schema = "People", TableOrViewName = "CorporateStructure", Categories = "People.CorporateStruture", CanBeImported = true };

                // Each side of the relation is captured as an identification type plus
                // identification text instead of a numeric person id. All four columns are
                // mandatory, and the two type columns have options.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true },
                    new RepositoryColumn() { Name = L ("CorporateStructure.Repos.PersonaJuridicaIdentificationTypeId"), ColumnName = "PersonaJuridicaIdentificationTypeId", DataType = Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties() { Mandatory = true } },
                    new RepositoryColumn() { Name = L ("CorporateStructure.Repos.PersonaJuridicaIdentification"), ColumnName = "PersonaJuridicaIdentification", DataType = Data.DataType.MultilineText, CharacterLength = 128, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = L ("CorporateStructure.Repos.RelatedPersonIdentificationTypeId"), ColumnName = "RelatedPersonIdentificationTypeId", DataType = Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = L ("CorporateStructure.Repos.RelatedPersonIdentification"), ColumnName = "RelatedPersonIdentification", DataType = Data.DataType.MultilineText, CharacterLength = 128, Validation = new ValidationProperties () { Mandatory = true } }
                };

                // When people are not shared between empresas, EmpresaId is inserted right after
                // the identification columns and before the fixed list below, so the column order
                // depends on the setting. With sharing on, the repository ends with 6 + 22 = 28
                // columns; with sharing off, it has 29.
                if (!spbe)
                {
                    // Mandatory and with options, so an import must name an empresa for each row
                    // whenever sharing is off.
                    repository.Columns.Add(new RepositoryColumn() { Name = L("CorporateStructure.Repos.EmpresaId"), ColumnName = "EmpresaId", DataType = Data.DataType.MultipleCategoresSelector, HasOptions = true, Validation = new ValidationProperties() { Mandatory = true } });
                }

                // Appended after the optional EmpresaId so that column keeps its place. Unlike
                // People.CorporateStructure, this list has no audit columns and sets no IsNullable
                // flags. Only TipoNominaId is mandatory among these columns.
                foreach (RepositoryColumn column in new List<RepositoryColumn>
                    {
                        new RepositoryColumn() { Name = L("CorporateStructure.Repos.RelatedPersonName"), ColumnName = "RelatedPersonName", DataType = Data.DataType.MultilineText, CharacterLength = 256 },
                        new RepositoryColumn() { Name = L("CorporateStructure.Repos.RelatedPersonType"), ColumnName = "RelatedPersonType", DataType = Data.DataType.Options, HasOptions = true },
                        new RepositoryColumn() { Name = L("CorporateStructure.Repos.RelatedPersonIdTributaria"), ColumnName = "RelatedPersonIdTributaria", DataType = Data.DataType.MultilineText, CharacterLength = 256 },
                        new RepositoryColumn() { Name = "ParentId", ColumnName = "ParentId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                        new RepositoryColumn() { Name = L("CorporateStructure.TipoNominaId.Caption"), ColumnName = "TipoNominaId", DataType = Peltafen.Compliance.Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("CorporateStructure.CantidadCuotas.Caption"), ColumnName = "CantidadCuotas", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector },
                        new RepositoryColumn() { Name = L("CorporateStructure.CantidadAcciones.Caption"), ColumnName = "CantidadAcciones", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector },
                        new RepositoryColumn() { Name = L("CorporateStructure.PorcentajeAcciones.Caption"), ColumnName = "PorcentajeAcciones", DataType = Peltafen.Compliance.Data.DataType.Decimal },
                        new RepositoryColumn() { Name = L("CorporateStructure.PorcentajeCapital.Caption"), ColumnName = "PorcentajeCapital", DataType = Peltafen.Compliance.Data.DataType.Decimal },
                        new RepositoryColumn() { Name = L("CorporateStructure.PorcentajeVotos.Caption"), ColumnName = "PorcentajeVotos", DataType = Peltafen.Compliance.Data.DataType.Decimal },
                        new RepositoryColumn() { Name = L("CorporateStructure.TipoPersonaControlanteId.Caption"), ColumnName = "TipoPersonaControlanteId", DataType = Peltafen.Compliance.Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("CorporateStructure.TipoSociedadId.Caption"), ColumnName = "TipoSociedadId", DataType = Peltafen.Compliance.Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("CorporateStructure.TipoSocioId.Caption"), ColumnName = "TipoSocioId", DataType = Peltafen.Compliance.Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("CorporateStructure.TipoRelacionId.Caption"), ColumnName = "TipoRelacionId", DataType = Peltafen.Compliance.Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("CorporateStructure.DeclaracionFacta.Caption"), ColumnName = "DeclaracionFacta", DataType = Peltafen.Compliance.Data.DataType.Boolean },
                        new RepositoryColumn() { Name = L("CorporateStructure.DeclaracionSsoo.Caption"), ColumnName = "DeclaracionSsoo", DataType = Peltafen.Compliance.Data.DataType.Boolean },
                        new RepositoryColumn() { Name = L("CorporateStructure.DeclaracionCrs.Caption"), ColumnName = "DeclaracionCrs", DataType = Peltafen.Compliance.Data.DataType.Boolean },
                        new RepositoryColumn() { Name = L("CorporateStructure.DeclaracionPep.Caption"), ColumnName = "DeclaracionPep", DataType = Peltafen.Compliance.Data.DataType.Boolean },
                        new RepositoryColumn() { Name = L("CorporateStructure.LugarEstablecimiento.Caption"), ColumnName = "LugarEstablecimiento", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128 },
                        new RepositoryColumn() { Name = L("CorporateStructure.CotizaEnBolsa.Caption"), ColumnName = "CotizaEnBolsa", DataType = Peltafen.Compliance.Data.DataType.Boolean },
                        new RepositoryColumn() { Name = L("CorporateStructure.ResidenciaDistintasJurisdicciones.Caption"), ColumnName = "ResidenciaDistintasJurisdicciones", DataType = Peltafen.Compliance.Data.DataType.Boolean },
                        new RepositoryColumn() { Name = L("CorporateStructure.Comentarios.Caption"), ColumnName = "Comentarios", DataType = Peltafen.Compliance.Data.DataType.FullText },
                    })
                {
                    // Added one by one to the existing collection, so the columns already present,
                    // including EmpresaId, stay ahead of these.
                    repository.Columns.Add(column);
                }
            }
            catch
            {
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Customer CaptureOnly repository.
        /// </summary>
        /// <param name="tenantId">The ID of the tenant.</param>
        /// <param name="spbe">Specifies whether the "Share People Between Empresas" option is enabled.</param>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeopleCustomerCaptureOnlyRepository(int tenantId, bool spbe, out Repository repository)
        {
            // Used as MinValue and MaxValue on the TenantId column, giving a range of 1 to
            // int.MaxValue (2147483647) that leaves out zero and negative ids.
            int minValue = 1;
            int maxValue = int.MaxValue;

            try
            {
                // Named plain People.Customer, yet it is the importable description. It reads the
                // same Customer table and alias as People.Customer.Output but adds identification
                // columns that the output variant does not have. Categories holds two
                // space-separated values.
                repository = new Repository() { Name = "People.Customer", DisplayName = L("App.PeopleModule.Repos.Customers"), Categories = "People.Person People.Customer", CanBeImported = true, Schema = "People", TableOrViewName = "Customer", Alias = "PeopleCustomer" };

                // Identification is key position 1 and IdentificationTypeId is key position 2, and
                // both are mandatory. Id and PersonId are internal and have empty validation
                // objects.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "PersonId", ColumnName = "PersonId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, InformationKind = "PersonId", Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true, MinValue = minValue, MaxValue = maxValue } },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.Identification"), ColumnName = "Identification", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, KeyPosition = 1, InformationKind = "PersonIdentification", Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.IdentificationTypeId"), ColumnName = "IdentificationTypeId", DataType = Peltafen.Compliance.Data.DataType.Number, KeyPosition = 2, HasOptions = true, InformationKind = "PersonIdentificationType", Validation = new ValidationProperties () { Mandatory = true } },
                };

                // With sharing on, the fixed columns total 5 + 45 = 50; with sharing off,
                // EmpresaId makes 51. Form columns are appended after these.
                if (!spbe)
                {
                    // KeyPosition 3 makes EmpresaId the third key part after Identification and
                    // IdentificationTypeId. Its tag, PersonIdentificationEmpresaId, is different
                    // from the EmpresaId tag used by EmpresaTransId below.
                    repository.Columns.Add(new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.EmpresaId"), ColumnName = "EmpresaId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, KeyPosition = 3, HasOptions = true, InformationKind = "PersonIdentificationEmpresaId", Validation = new ValidationProperties () { Mandatory = true } });
                }

                // Only Name, PersonType, CreationTime and IsDeleted are mandatory in this list.
                // EmpresaTransId and SucursalTransId carry the EmpresaId and SucursalId tags. The
                // audit columns are internal.
                foreach (RepositoryColumn column in new List<RepositoryColumn>
                    {
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.Name"), ColumnName = "Name", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256, InformationKind = "Name", Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.PersonType"), ColumnName = "PersonType", DataType = Peltafen.Compliance.Data.DataType.Options, HasOptions = true, InformationKind = "PersonType", Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.IdTributaria"), ColumnName = "IdTributaria", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.ApellidoMaterno"), ColumnName = "ApellidoMaterno", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.ApellidoPaterno"), ColumnName = "ApellidoPaterno", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PrimerNombre"), ColumnName = "PrimerNombre", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.SegundoNombre"), ColumnName = "SegundoNombre", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.FechaNacimiento"), ColumnName = "FechaNacimiento", DataType = Peltafen.Compliance.Data.DataType.Date, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.LugarNacimiento"), ColumnName = "LugarNacimiento", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 50, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.NacionalidadId"), ColumnName = "NacionalidadId", DataType = Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.SexoId"), ColumnName = "SexoId", DataType = Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.EsPep"), ColumnName = "EsPep", DataType = Data.DataType.Boolean, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PepPaisId"), ColumnName = "PepPaisId", DataType = Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PepCargo"), ColumnName = "PepCargo", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PepOrganismo"), ColumnName = "PepOrganismo", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.EstadoCivilId"), ColumnName = "EstadoCivilId", DataType = Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.OcupacionId"), ColumnName = "OcupacionId", DataType = Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.CondicionLaboralId"), ColumnName = "CondicionLaboralId", DataType = Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.FechaConstitucionSociedad"), ColumnName = "FechaConstitucionSociedad", DataType = Peltafen.Compliance.Data.DataType.Date, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.FechaInscripcion"), ColumnName = "FechaInscripcion", DataType = Peltafen.Compliance.Data.DataType.Date, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.NumeroInscripcion"), ColumnName = "NumeroInscripcion", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 20, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.FormaJuridicaId"), ColumnName = "FormaJuridicaId", DataType = Peltafen.Compliance.Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.EmpresaTransId"), ColumnName = "EmpresaTransId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, HasOptions = true, InformationKind = "EmpresaId" },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.SucursalTransId"), ColumnName = "SucursalTransId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, HasOptions = true, InformationKind = "SucursalId" },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.Email1"), ColumnName = "Email1", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.Email2"), ColumnName = "Email2", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.Phone1"), ColumnName = "Phone1", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 32 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.Phone2"), ColumnName = "Phone2", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 32 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.EsSujetoObligado"), ColumnName = "EsSujetoObligado", DataType = Data.DataType.Boolean },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.TipoSujetoObligadoId"), ColumnName = "TipoSujetoObligadoId", DataType = Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.ActividadId"), ColumnName = "ActividadId", DataType = Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.CondicionFiscalId"), ColumnName = "CondicionFiscalId", DataType = Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.FechaIngreso"), ColumnName = "FechaIngreso", DataType = Data.DataType.Date },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.OficialCuentaUserId"), ColumnName = "OficialCuentaUserId", DataType = Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.CanalOperacionId"), ColumnName = "CanalOperacionId", DataType = Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PerfilInversorId"), ColumnName = "PerfilInversorId", DataType = Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PerfilTransaccional"), ColumnName = "PerfilTransaccional", DataType = Data.DataType.Decimal },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PerfilDocumental"), ColumnName = "PerfilDocumental", DataType = Data.DataType.Decimal },

                        new RepositoryColumn() { Name = "CreationTime", ColumnName = "CreationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = "DeletionTime", ColumnName = "DeletionTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, Validation = new ValidationProperties () },
                    })
                {
                    // Appended in list order after the key columns, so with sharing off the Name
                    // column comes right after EmpresaId.
                    repository.Columns.Add(column);
                }

                // Runs only after all fixed columns are in place. It passes the tenant id and
                // entity name directly instead of a configuration taken from
                // _dynamicFormConfigCache.
                DynamicFormHelpers.AddControlsAsColumns(tenantId, "People.Customer", repository);
            }
            catch
            {
                // Also reached when AddControlsAsColumns throws, so a failure while adding form
                // columns drops the whole People.Customer description, not just its form columns.
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Customer Document repository.
        /// </summary>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeopleCustomerDocumentRepository(out Repository repository)
        {
            try
            {
                // Has no tenant- or setting-dependent parts, so its shape is the same for every
                // tenant. It sets neither Categories nor CanBeImported.
                repository = new Repository() { Name = "People.Customer.Document", DisplayName = L("App.PeopleModule.Repos.CustomerDocument"), Schema = "People", TableOrViewName = "CustomerDocument", Alias = "PeopleCustomerDocument" };

                // CustomerId is internal and carries no InformationKind tag. Estado is text of up
                // to 24 characters with options, not a numeric id. The three date columns and
                // Almacenamiento are nullable.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true },
                    new RepositoryColumn() { Name = "CustomerId", ColumnName = "CustomerId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.CustomerDocument.DocumentTypeId"), ColumnName = "DocumentTypeId", DataType = Data.DataType.Number, HasOptions = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.CustomerDocument.Estado"), ColumnName = "Estado", DataType = Data.DataType.MultilineText, CharacterLength = 24, HasOptions = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.CustomerDocument.Description"), ColumnName = "Description", DataType = Data.DataType.MultilineText, CharacterLength = 100 },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.CustomerDocument.FechaPrometida"), ColumnName = "FechaPrometida", DataType = Data.DataType.Date, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.CustomerDocument.VigenciaDesde"), ColumnName = "VigenciaDesde", DataType = Data.DataType.Date, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.CustomerDocument.VigenciaHasta"), ColumnName = "VigenciaHasta", DataType = Data.DataType.Date, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.CustomerDocument.Almacenamiento"), ColumnName = "Almacenamiento", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100, IsNullable = true },

                    new RepositoryColumn() { Name = "CreationTime", ColumnName = "CreationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true },
                    new RepositoryColumn() { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true },
                    new RepositoryColumn() { Name = "DeletionTime", ColumnName = "DeletionTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true },
                };
            }
            catch
            {
                // A false return here only leaves customer documents out of the list; the other
                // builders are unaffected.
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Customer Output repository.
        /// </summary>
        /// <param name="tenantId">The ID of the tenant.</param>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeopleCustomerOutputRepository(int tenantId, out Repository repository)
        {
            // Gives the TenantId column the same 1 to int.MaxValue range as the other tenant-bound
            // repositories.
            int minValue = 1;
            int maxValue = int.MaxValue;

            try
            {
                // Output view of the Customer table. It has the same Alias and DisplayName key as
                // People.Customer, empty Categories and no import flag, and it adds
                // risk-assessment and KYC columns that the capture-only variant does not have.
                repository = new Repository() { Name = "People.Customer.Output", DisplayName = L("App.PeopleModule.Repos.Customers"), Categories = "", Schema = "People", TableOrViewName = "Customer", Alias = "PeopleCustomer" };

                // Id is tagged CustomerId and PersonId is tagged PersonId. There is no
                // Identification column, so rows are tied to people by id. RiskAssessmentIgr and
                // RiskAssessmentPonderacionTotal are internal and carry the ComputedRiskLevel and
                // ComputedPonderacion tags. VencimientoKYC takes its caption from the Customer.KYC
                // key.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.Id"), ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, InformationKind = "CustomerId", Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PersonId"), ColumnName = "PersonId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, InformationKind = "PersonId", Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true, MinValue = minValue, MaxValue = maxValue } },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.ApellidoMaterno"), ColumnName = "ApellidoMaterno", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.ApellidoPaterno"), ColumnName = "ApellidoPaterno", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PrimerNombre"), ColumnName = "PrimerNombre", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.SegundoNombre"), ColumnName = "SegundoNombre", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.FechaNacimiento"), ColumnName = "FechaNacimiento", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.LugarNacimiento"), ColumnName = "LugarNacimiento", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 50, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.NacionalidadId"), ColumnName = "NacionalidadId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.SexoId"), ColumnName = "SexoId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.EsPep"), ColumnName = "EsPep", DataType = Data.DataType.Boolean, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PepPaisId"), ColumnName = "PepPaisId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PepCargo"), ColumnName = "PepCargo", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PepOrganismo"), ColumnName = "PepOrganismo", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.EstadoCivilId"), ColumnName = "EstadoCivilId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.OcupacionId"), ColumnName = "OcupacionId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.CondicionLaboralId"), ColumnName = "CondicionLaboralId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.FechaConstitucionSociedad"), ColumnName = "FechaConstitucionSociedad", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.FechaInscripcion"), ColumnName = "FechaInscripcion", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.NumeroInscripcion"), ColumnName = "NumeroInscripcion", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 20, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.FormaJuridicaId"), ColumnName = "FormaJuridicaId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.Email1"), ColumnName = "Email1", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.Email2"), ColumnName = "Email2", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.Phone1"), ColumnName = "Phone1", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 32, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.Phone2"), ColumnName = "Phone2", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 32, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.EsSujetoObligado"), ColumnName = "EsSujetoObligado", DataType = Data.DataType.Boolean, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.TipoSujetoObligadoId"), ColumnName = "TipoSujetoObligadoId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.ActividadId"), ColumnName = "ActividadId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.CondicionFiscalId"), ColumnName = "CondicionFiscalId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.FechaIngreso"), ColumnName = "FechaIngreso", DataType = Data.DataType.Date, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.OficialCuentaUserId"), ColumnName = "OficialCuentaUserId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.CanalOperacionId"), ColumnName = "CanalOperacionId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PerfilInversorId"), ColumnName = "PerfilInversorId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PerfilTransaccional"), ColumnName = "PerfilTransaccional", DataType = Peltafen.Compliance.Data.DataType.Decimal, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.PerfilDocumental"), ColumnName = "PerfilDocumental", DataType = Peltafen.Compliance.Data.DataType.Decimal, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.KYC"), ColumnName = "VencimientoKYC", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true, Validation = new ValidationProperties() },
                    new RepositoryColumn() { Name = "RiskAssessmentId", ColumnName = "RiskAssessmentId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.RiskAssessmentIgr"), ColumnName = "RiskAssessmentIgr", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, IsNullable = true, InformationKind = "ComputedRiskLevel" },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Customer.RiskAssessmentPonderacionTotal"), ColumnName = "RiskAssessmentPonderacionTotal", DataType = Peltafen.Compliance.Data.DataType.Decimal, IsInternal = true, IsNullable = true, InformationKind = "ComputedPonderacion" },

                    new RepositoryColumn() { Name = "CreationTime", ColumnName = "CreationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "DeletionTime", ColumnName = "DeletionTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                };

                // Gets the highest-version People.Customer configuration through the per-tenant
                // cache. This is normally the first lookup in a build, so it also loads the
                // tenant's array.
                DynamicFormConfigDto formConfig = GetDynamicFormConfig(tenantId, "People.Customer");
                // The chosen configuration, which is null when the tenant has none for
                // People.Customer, goes to the overload that takes a configuration object.
                DynamicFormHelpers.AddControlsAsColumns(formConfig, repository);
            }
            catch
            {
                // Reached when GetDynamicFormConfig or the helper throws, so a failed
                // configuration load removes this description while later builders still run.
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Domicilio repository.
        /// </summary>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeopleDomicilioRepository(out Repository repository)
        {
            try
            {
                // Not importable and with empty Categories. Its capture-only counterpart reads the
                // same Domicilio table under the same alias.
                repository = new Repository() { Name = "People.Domicilio", DisplayName = L("App.PeopleModule.Repos.Domicilio"), Categories = "", Schema = "People", TableOrViewName = "Domicilio", Alias = "PeopleDomicilio" };

                // PersonId is visible, not internal, and tagged PersonId, so addresses link to
                // people by numeric id here. Tipo is text with options in this variant but a
                // MultipleCategoresSelector in the capture-only one. Calle, CalleNumero and
                // CodigoPostal are not nullable.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.PersonId"), ColumnName = "PersonId", DataType = Peltafen.Compliance.Data.DataType.Number, InformationKind = "PersonId" },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Calle"), ColumnName = "Calle", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100 },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.CalleNumero"), ColumnName = "CalleNumero", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 10 },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Piso"), ColumnName = "Piso", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 10, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Departamento"), ColumnName = "Departamento", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 10, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.CodigoPostal"), ColumnName = "CodigoPostal", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 10 },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.PaisId"), ColumnName = "PaisId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.ProvinciaId"), ColumnName = "ProvinciaId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Localidad"), ColumnName = "Localidad", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Telefono"), ColumnName = "Telefono", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 50, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Principal"), ColumnName = "Principal", DataType = Peltafen.Compliance.Data.DataType.Boolean },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Tipo"), ColumnName = "Tipo", DataType = Data.DataType.MultilineText, HasOptions = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.RiskLevel"), ColumnName = "RiskLevel", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, HasOptions = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.TripleFrontera"), ColumnName = "TripleFrontera", DataType = Peltafen.Compliance.Data.DataType.Boolean },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.NIF"), ColumnName = "NIF", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.NIFReference"), ColumnName = "NIFReference", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100, IsNullable = true },

                    new RepositoryColumn() { Name = "CreationTime", ColumnName = "CreationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true },
                    new RepositoryColumn() { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true },
                    new RepositoryColumn() { Name = "DeletionTime", ColumnName = "DeletionTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true },
                };
            }
            catch
            {
                // Only the Domicilio description is lost on failure; its capture-only counterpart
                // is built separately and can still succeed.
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Domicilio CaptureOnly repository.
        /// </summary>
        /// <param name="spbe">Specifies whether the "Share People Between Empresas" option is enabled.</param>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeopleDomicilioCaptureOnlyRepository(bool spbe, out Repository repository)
        {
            // Same 1 to int.MaxValue range for the TenantId column.
            int minValue = 1;
            int maxValue = int.MaxValue;

            try
            {
                // Importable variant of People.Domicilio, with the same table and alias and a
                // non-empty Categories.
                repository = new Repository() { Name = "People.Domicilio.CaptureOnly", DisplayName = L("App.PeopleModule.Repos.Domicilio.CaptureOnly"), Categories = "People.Domicilio", CanBeImported = true, Schema = "People", TableOrViewName = "Domicilio", Alias = "PeopleDomicilio" };

                // Identification and IdentificationTypeId replace the numeric PersonId and are
                // mandatory. They carry no KeyPosition or InformationKind, unlike the person,
                // customer and supplier capture-only variants.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true, MinValue = minValue, MaxValue = maxValue } },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Identification"), ColumnName = "Identification", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.IdentificationTypeId"), ColumnName = "IdentificationTypeId", DataType = Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties () { Mandatory = true } },
                };

                // With sharing on, the repository has 4 + 22 = 26 columns; with sharing off,
                // EmpresaId is inserted fifth, giving 27.
                if (!spbe)
                {
                    repository.Columns.Add(new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.EmpresaId"), ColumnName = "EmpresaId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, HasOptions = true, Validation = new ValidationProperties () { Mandatory = true } });
                }

                // The mandatory entries are Calle, CalleNumero, CodigoPostal, PaisId, Principal,
                // Tipo and RiskLevel. The audit columns are internal and carry no validation.
                foreach (RepositoryColumn column in new List<RepositoryColumn>
                    {
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Calle"), ColumnName = "Calle", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.CalleNumero"), ColumnName = "CalleNumero", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 10, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Piso"), ColumnName = "Piso", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 10, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Departamento"), ColumnName = "Departamento", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 10, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.CodigoPostal"), ColumnName = "CodigoPostal", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 10, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.PaisId"), ColumnName = "PaisId", DataType = Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.ProvinciaId"), ColumnName = "ProvinciaId", DataType = Data.DataType.Number, HasOptions = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Localidad"), ColumnName = "Localidad", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Telefono"), ColumnName = "Telefono", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 50 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Principal"), ColumnName = "Principal", DataType = Peltafen.Compliance.Data.DataType.Boolean, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.Tipo"), ColumnName = "Tipo", DataType = Data.DataType.MultipleCategoresSelector, HasOptions = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.RiskLevel"), ColumnName = "RiskLevel", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, HasOptions = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.TripleFrontera"), ColumnName = "TripleFrontera", DataType = Peltafen.Compliance.Data.DataType.Boolean },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.NIF"), ColumnName = "NIF", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Domicilio.NIFReference"), ColumnName = "NIFReference", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 100 },

                        new RepositoryColumn() { Name = "CreationTime", ColumnName = "CreationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true },
                        new RepositoryColumn() { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                        new RepositoryColumn() { Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true },
                        new RepositoryColumn() { Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                        new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true },
                        new RepositoryColumn() { Name = "DeletionTime", ColumnName = "DeletionTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true },
                        new RepositoryColumn() { Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                    })
                {
                    // Added after the optional EmpresaId, which keeps its position right after the
                    // identification columns.
                    repository.Columns.Add(column);
                }
            }
            catch
            {
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Identification Type repository.
        /// </summary>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeopleIdentificationTypeRepository(out Repository repository)
        {
            // Range for the TenantId validation, 1 to int.MaxValue.
            int minValue = 1;
            int maxValue = int.MaxValue;

            try
            {
                // A small lookup table with no tenant- or setting-dependent parts and empty
                // Categories.
                repository = new Repository() { Name = "People.IdentificationType", DisplayName = L("App.PeopleModule.Repos.IdentificationTypes"), Categories = "", Schema = "People", TableOrViewName = "IdentificationType", Alias = "PeopleIdentificationType" };

                // Name is the only key part (KeyPosition 1, up to 32 characters) and is mandatory.
                // IsDeleted is the only audit column.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.IdentificationType.Name"), ColumnName = "Name", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 32, KeyPosition = 1, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true, MinValue = minValue, MaxValue = maxValue } },
                    new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                };
            }
            catch
            {
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Person Activity CaptureOnly repository.
        /// </summary>
        /// <param name="spbe">Specifies whether the "Share People Between Empresas" option is enabled.</param>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeoplePersonActividadCaptureOnlyRepository(bool spbe, out Repository repository)
        {
            try
            {
                // Importable description of PersonActividad. Each row ties an identification to an
                // ActividadId and a Principal flag, and both of those are mandatory.
                repository = new Repository() { Name = "People.PersonActividad.CaptureOnly", DisplayName = L("PersonActividad.CaltureOnlyRepo.DisplayName"), Categories = "People.PersonActividad", CanBeImported = true, Schema = "People", TableOrViewName = "PersonActividad", Alias = "PeoplePersonActividad" };

                // Same identification pair as the Domicilio capture-only variant: mandatory, but
                // with no key positions or tags.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true },
                    new RepositoryColumn() { Name = L("PersonActividad.Lbl.Identification"), ColumnName = "Identification", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = L("PersonActividad.Lbl.IdentificationTypeId"), ColumnName = "IdentificationTypeId", DataType = Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties () { Mandatory = true } },
                };

                // With sharing on, the repository has 4 + 2 + 7 = 13 columns; with sharing off,
                // EmpresaId makes 14.
                if (!spbe)
                {
                    repository.Columns.Add(new RepositoryColumn() { Name = L("PersonActividad.Lbl.EmpresaId"), ColumnName = "EmpresaId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, HasOptions = true, Validation = new ValidationProperties() { Mandatory = true } });
                }

                foreach (RepositoryColumn column in new List<RepositoryColumn>
                    {
                        new RepositoryColumn() { Name = L("PersonActividad.Lbl.ActividadId"), ColumnName = "ActividadId", DataType = Data.DataType.Number, HasOptions = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("PersonActividad.Lbl.Principal"), ColumnName = "Principal", DataType = Peltafen.Compliance.Data.DataType.Boolean, Validation = new ValidationProperties () { Mandatory = true } },

                        new RepositoryColumn() { Name = "CreationTime", ColumnName = "CreationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true },
                        new RepositoryColumn() { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                        new RepositoryColumn() { Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true },
                        new RepositoryColumn() { Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                        new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true },
                        new RepositoryColumn() { Name = "DeletionTime", ColumnName = "DeletionTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true },
                        new RepositoryColumn() { Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true },
                    })
                {
                    // Added after the optional EmpresaId, so the identification columns and
                    // EmpresaId always come first.
                    repository.Columns.Add(column);
                }
            }
            catch
            {
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Person repository.
        /// </summary>
        /// <param name="spbe">Specifies whether the "Share People Between Empresas" option is enabled.</param>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeoplePersonRepository(bool spbe, out Repository repository)
        {
            // Range for the TenantId validation, 1 to int.MaxValue.
            int minValue = 1;
            int maxValue = int.MaxValue;

            try
            {
                // Not importable, yet it takes spbe: the Person description's own key changes with
                // the sharing setting.
                repository = new Repository() { Name = "People.Person", DisplayName = L("App.PeopleModule.Repos.Person"), Categories = "People.Person", Schema = "People", TableOrViewName = "Person", Alias = "PeoplePerson" };

                // Id carries the PersonId tag that other repositories use for their person
                // references. Identification (key 1) and IdentificationTypeId (key 2) are
                // mandatory and carry the PersonIdentification and PersonIdentificationType tags.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.Id"), ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, InformationKind = "PersonId" },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true, MinValue = minValue, MaxValue = maxValue } },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.Identification"), ColumnName = "Identification", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, KeyPosition = 1, InformationKind = "PersonIdentification", Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.IdentificationTypeId"), ColumnName = "IdentificationTypeId", DataType = Peltafen.Compliance.Data.DataType.Number, KeyPosition = 2, HasOptions = true, InformationKind = "PersonIdentificationType", Validation = new ValidationProperties () { Mandatory = true } },
                };

                // When people are not shared, EmpresaId becomes key part 3, matching the key
                // layout of the customer and supplier capture-only variants.
                if (!spbe)
                {
                    repository.Columns.Add(new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.EmpresaId"), ColumnName = "EmpresaId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, KeyPosition = 3, HasOptions = true, IsNullable = true, InformationKind = "PersonIdentificationEmpresaId", Validation = new ValidationProperties () { Mandatory = true } });
                }

                // In this builder the audit columns use localized captions from the
                // App.PeopleModule.Repos.Person keys, not their raw column names as the other
                // repositories here do.
                foreach (RepositoryColumn column in new List<RepositoryColumn>
                    {
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.Name"), ColumnName = "Name", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256, InformationKind = "Name", Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.PersonType"), ColumnName = "PersonType", DataType = Peltafen.Compliance.Data.DataType.Options, HasOptions = true, InformationKind = "PersonType", Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.IdTributaria"), ColumnName = "IdTributaria", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, IsNullable = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.EmpresaTransId"), ColumnName = "EmpresaTransId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, HasOptions = true, IsNullable = true, InformationKind = "EmpresaId", Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.SucursalTransId"), ColumnName = "SucursalTransId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, HasOptions = true, IsNullable = true, InformationKind = "SucursalId", Validation = new ValidationProperties () },

                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.CreationTime"), ColumnName = "CreationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.CreatorUserId"), ColumnName = "CreatorUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.LastModificationTime"), ColumnName = "LastModificationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.LastModifierUserId"), ColumnName = "LastModifierUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.IsDeleted"), ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.DeleterUserId"), ColumnName = "DeleterUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.DeletionTime"), ColumnName = "DeletionTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () }
                    })
                {
                    repository.Columns.Add(column);
                }
            }
            catch
            {
                // A failure here removes only People.Person; builders that run later in Initialize
                // still run.
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Supplier repository.
        /// </summary>
        /// <param name="tenantId">The ID of the tenant.</param>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeopleSupplierRepository(int tenantId, out Repository repository)
        {
            // Range for the TenantId validation, 1 to int.MaxValue.
            int minValue = 1;
            int maxValue = int.MaxValue;

            try
            {
                // Output description of the Supplier table: not importable and with empty
                // Categories. Its form columns come from the cached People.Supplier configuration.
                repository = new Repository() { Name = "People.Supplier", DisplayName = L("App.PeopleModule.Repos.Supplier"), Categories = "", Schema = "People", TableOrViewName = "Supplier", Alias = "PeopleSupplier" };

                // Only RiskAssessmentIgr is tagged "ComputedRiskLevel" here.
                // Consumers that look a column up by that tag find one match in this
                // repository.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.Id"), ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, InformationKind = "SupplierId", Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PersonId"), ColumnName = "PersonId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, InformationKind = "PersonId", Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true, MinValue = minValue, MaxValue = maxValue } },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.ApellidoMaterno"), ColumnName = "ApellidoMaterno", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.ApellidoPaterno"), ColumnName = "ApellidoPaterno", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PrimerNombre"), ColumnName = "PrimerNombre", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.SegundoNombre"), ColumnName = "SegundoNombre", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.FechaConstitucionSociedad"), ColumnName = "FechaConstitucionSociedad", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.FechaInscripcion"), ColumnName = "FechaInscripcion", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.NumeroInscripcion"), ColumnName = "NumeroInscripcion", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 20, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.FormaJuridicaId"), ColumnName = "FormaJuridicaId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.ActividadId"), ColumnName = "ActividadId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.CondicionFiscalId"), ColumnName = "CondicionFiscalId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.FechaIngreso"), ColumnName = "FechaIngreso", DataType = Data.DataType.Date, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.NombreContactoPagos"), ColumnName = "NombreContactoPagos", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.TelefonoPagos"), ColumnName = "TelefonoPagos", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.MailPagos"), ColumnName = "MailPagos", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.EsPep"), ColumnName = "EsPep", DataType = Data.DataType.Boolean, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepRelation"), ColumnName = "PepRelation", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepTitularName"), ColumnName = "PepTitularName", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepPolitcalPosition"), ColumnName = "PepPolitcalPosition", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepOrganization"), ColumnName = "PepOrganization", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepStartPosition"), ColumnName = "PepStartPosition", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepEndPosition"), ColumnName = "PepEndPosition", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.EsSujetoObligado"), ColumnName = "EsSujetoObligado", DataType = Data.DataType.Boolean, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.TipoSujetoObligadoId"), ColumnName = "TipoSujetoObligadoId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "RiskAssessmentId", ColumnName = "RiskAssessmentId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, IsNullable = true },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.RiskAssessmentIgr"), ColumnName = "RiskAssessmentIgr", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, IsNullable = true, InformationKind = "ComputedRiskLevel" },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.RiskAssessmentPonderacionTotal"), ColumnName = "RiskAssessmentPonderacionTotal", DataType = Peltafen.Compliance.Data.DataType.Decimal, IsInternal = true, IsNullable = true, InformationKind = "ComputedPonderacion" },
                    new RepositoryColumn() { Name = "CreationTime", ColumnName = "CreationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "DeletionTime", ColumnName = "DeletionTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                };

                // Normally finds the tenant's array already cached by the customer output builder,
                // so it only filters it and picks the highest People.Supplier version.
                DynamicFormConfigDto formConfig = GetDynamicFormConfig(tenantId, "People.Supplier");
                // Receives null when the tenant has no People.Supplier configuration.
                DynamicFormHelpers.AddControlsAsColumns(formConfig, repository);
            }
            catch
            {
                // An exception from the form lookup or the helper lands here and drops the whole
                // People.Supplier description.
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to initialize the People Supplier CaptureOnly repository.
        /// </summary>
        /// <param name="tenantId">The ID of the tenant.</param>
        /// <param name="spbe">Specifies whether the "Share People Between Empresas" option is enabled.</param>
        /// <param name="repository">The initialized repository.</param>
        /// <returns>True if the repository was successfully initialized, otherwise false.</returns>
        private bool TryInitialize_PeopleSupplierCaptureOnlyRepository(int tenantId, bool spbe, out Repository repository)
        {
            // Range for the TenantId validation, 1 to int.MaxValue.
            int minValue = 1;
            int maxValue = int.MaxValue;

            try
            {
                // Importable Supplier description with the same table and alias as
                // People.Supplier. Categories holds People.Person and People.Supplier, in the same
                // pattern as the customer capture-only builder.
                repository = new Repository() { Name = "People.Supplier.CaptureOnly", DisplayName = L("App.PeopleModule.Repos.Supplier.CaptureOnly"), Categories = "People.Person People.Supplier", CanBeImported = true, Schema = "People", TableOrViewName = "Supplier", Alias = "PeopleSupplier" };

                // Same key layout as the customer capture-only builder: Identification is key 1
                // and IdentificationTypeId is key 2, both mandatory and tagged.
                repository.Columns = new RepositoryColumnCollection
                {
                    new RepositoryColumn() { Name = "Id", ColumnName = "Id", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "PersonId", ColumnName = "PersonId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, InformationKind = "PersonId", Validation = new ValidationProperties () },
                    new RepositoryColumn() { Name = "TenantId", ColumnName = "TenantId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true, MinValue = minValue, MaxValue = maxValue } },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.Identification"), ColumnName = "Identification", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, KeyPosition = 1, InformationKind = "PersonIdentification", Validation = new ValidationProperties () { Mandatory = true } },
                    new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.IdentificationTypeId"), ColumnName = "IdentificationTypeId", DataType = Peltafen.Compliance.Data.DataType.Number, KeyPosition = 2, HasOptions = true, InformationKind = "PersonIdentificationType", Validation = new ValidationProperties () { Mandatory = true } },
                };

                // With sharing on, the fixed columns total 5 + 33 = 38; with sharing off, they
                // total 39. Form columns are appended after these.
                if (!spbe)
                {
                    // EmpresaId becomes key part 3 and is mandatory whenever people are kept per
                    // empresa.
                    repository.Columns.Add(new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.EmpresaId"), ColumnName = "EmpresaId", DataType = Peltafen.Compliance.Data.DataType.MultipleCategoresSelector, KeyPosition = 3, HasOptions = true, InformationKind = "PersonIdentificationEmpresaId", Validation = new ValidationProperties () { Mandatory = true } });
                }

                // Name, PersonType and IdTributaria use Person caption keys, and the remaining
                // columns use Supplier keys. The risk-assessment columns of People.Supplier do not
                // appear here.
                foreach (RepositoryColumn column in new List<RepositoryColumn>
                    {
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.Name"), ColumnName = "Name", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256, InformationKind = "Name", Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.PersonType"), ColumnName = "PersonType", DataType = Peltafen.Compliance.Data.DataType.Options, HasOptions = true, InformationKind = "PersonType", Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Person.IdTributaria"), ColumnName = "IdTributaria", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, Validation = new ValidationProperties () },

                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.ApellidoMaterno"), ColumnName = "ApellidoMaterno", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.ApellidoPaterno"), ColumnName = "ApellidoPaterno", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PrimerNombre"), ColumnName = "PrimerNombre", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.SegundoNombre"), ColumnName = "SegundoNombre", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 150, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.FechaConstitucionSociedad"), ColumnName = "FechaConstitucionSociedad", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.FechaInscripcion"), ColumnName = "FechaInscripcion", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.NumeroInscripcion"), ColumnName = "NumeroInscripcion", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 20, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.FormaJuridicaId"), ColumnName = "FormaJuridicaId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.ActividadId"), ColumnName = "ActividadId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.CondicionFiscalId"), ColumnName = "CondicionFiscalId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.FechaIngreso"), ColumnName = "FechaIngreso", DataType = Data.DataType.Date, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.NombreContactoPagos"), ColumnName = "NombreContactoPagos", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.TelefonoPagos"), ColumnName = "TelefonoPagos", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.MailPagos"), ColumnName = "MailPagos", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 256 },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.EsPep"), ColumnName = "EsPep", DataType = Data.DataType.Boolean, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepRelation"), ColumnName = "PepRelation", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepTitularName"), ColumnName = "PepTitularName", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepPolitcalPosition"), ColumnName = "PepPolitcalPosition", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepOrganization"), ColumnName = "PepOrganization", DataType = Peltafen.Compliance.Data.DataType.MultilineText, CharacterLength = 128, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepStartPosition"), ColumnName = "PepStartPosition", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.PepEndPosition"), ColumnName = "PepEndPosition", DataType = Peltafen.Compliance.Data.DataType.Date, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.EsSujetoObligado"), ColumnName = "EsSujetoObligado", DataType = Data.DataType.Boolean, IsNullable = true },
                        new RepositoryColumn() { Name = L("App.PeopleModule.Repos.Supplier.TipoSujetoObligadoId"), ColumnName = "TipoSujetoObligadoId", DataType = Data.DataType.Number, HasOptions = true, IsNullable = true },

                        new RepositoryColumn() { Name = "CreationTime", ColumnName = "CreationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = "IsDeleted", ColumnName = "IsDeleted", DataType = Peltafen.Compliance.Data.DataType.Boolean, IsInternal = true, Validation = new ValidationProperties () { Mandatory = true } },
                        new RepositoryColumn() { Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = Peltafen.Compliance.Data.DataType.Number, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                        new RepositoryColumn() { Name = "DeletionTime", ColumnName = "DeletionTime", DataType = Peltafen.Compliance.Data.DataType.Date, IsInternal = true, IsNullable = true, Validation = new ValidationProperties () },
                    })
                {
                    // Appended in list order after the key columns, so Name follows EmpresaId when
                    // sharing is off.
                    repository.Columns.Add(column);
                }

                // Like the customer capture-only builder, it uses the tenant-id overload and not
                // the cache.
                DynamicFormHelpers.AddControlsAsColumns(tenantId, "People.Supplier", repository);
            }
            catch
            {
                // A failure while adding form columns drops this whole importable description.
                repository = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null until the first Initialize call. After that it holds the repositories whose
        /// builders succeeded, in Initialize's call order, for the life of the instance.
        /// </summary>
        private List<Repository> _repositories;
        /// <summary>
        /// readonly fixes only the dictionary reference; GetDynamicFormConfig adds its entries.
        /// That method is reached only from Initialize's single build, so in practice the cache
        /// holds one tenant per instance.
        /// </summary>
        private readonly Dictionary<int, DynamicFormConfigDto[]> _dynamicFormConfigCache;
    }
}
