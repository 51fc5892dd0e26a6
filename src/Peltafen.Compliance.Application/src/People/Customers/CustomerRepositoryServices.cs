/*
 * Builds the dropdown option lists for the columns of the "People.Customer" repository, and names
 * the data-service type that handles its rows. DoesServiceRepositoryAsync decides whether this
 * class handles a repository name. GetColumnsOptionsAsync reads lookup tables through the injected
 * repositories, almost all filtered to the caller's tenant and to rows not soft-deleted. It turns
 * each row into a label/value pair, where the value is the row Id as a string, and appends one
 * entry per column in a fixed order. It then passes the whole list to DynamicFormHelpers. The only
 * state is the injected repositories, which are only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Parameterization.Geo;

#pragma warning disable IDE0060 // Remove unused parameter

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// Registered as a transient ABP dependency, so each resolution gets a new instance. The only
    /// instance data is the readonly repositories set in the constructor.
    /// </summary>
    public class CustomerRepositoryServices : RepositoryServices, ITransientDependency
    {
        /// <summary>
        /// Country rows feed the NacionalidadId list. They are the one lookup queried without a
        /// tenant filter.
        /// </summary>
        private readonly IRepository<Country, long> _countryPrepository;
        /// <summary>
        /// Pais rows are tenant-scoped and feed PepPaisId, separately from the Country list used
        /// for nationality.
        /// </summary>
        private readonly IRepository<Pais, long> _paisRepository;
        /// <summary>
        /// Empresa rows serve two columns: EmpresaId, which depends on a tenant setting, and
        /// EmpresaTransId, which is always added.
        /// </summary>
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Sucursal> _sucursalRepository;
        /// <summary>
        /// One table holds many lookups. Each query selects one list by its PartitionKey, such as
        /// "People.Sexo" or "People.Ocupacion", and uses Description as the label.
        /// </summary>
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;
        /// <summary>
        /// Tenant users supply the choices for OficialCuentaUserId.
        /// </summary>
        private readonly IRepository<User, long> _userRepository;

        public CustomerRepositoryServices(
            IRepository<Country, long> countryPrepository,
            IRepository<Pais, long> paisRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<Sucursal> sucursalRepository,
            IRepository<Descriptive, long> descriptiveRepository,
            IRepository<IdentificationType, long> identificationTypeRepository,
            IRepository<User, long> userRepository
        )
        {
            // Makes the L(...) calls for the PersonType labels resolve against the "People"
            // localization source.
            LocalizationSourceName = "People";

            _countryPrepository = countryPrepository;
            _paisRepository = paisRepository;
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _descriptiveRepository = descriptiveRepository;
            _identificationTypeRepository = identificationTypeRepository;
            _userRepository = userRepository;
        }

        /// <summary>
        /// Returns true only for an exact, case-sensitive match on "People.Customer". The tenant is
        /// not consulted, and a null name yields false because Equals is called on the literal.
        /// </summary>
        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            return Task.FromResult("People.Customer".Equals(repositoryName));
        }

        /// <summary>
        /// The ColumnName of each returned entry must match a customer column. Each option pairs a
        /// display text with the row Id converted to text, so Id 42 becomes the value "42".
        /// </summary>
        public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            // Later steps read tenantId.Value, which throws InvalidOperationException if tenantId
            // is null, so a tenant must be present.
            ThrowHelper.EnsureTenantId(tenantId);

            var result = new List<RepositoryColumnOptions>();

            // Materialized with ToListAsync so that every option list is complete before the next
            // query runs.
            var doc = await _identificationTypeRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            var identificationTypeIdOptions = new RepositoryColumnOptions { ColumnName = "IdentificationTypeId" };
            foreach (var item in doc)
            {
                // Convert.ToString on an integer Id gives plain digits with no separators, so the
                // values match stored foreign keys as text.
                identificationTypeIdOptions.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
            }
            result.Add(identificationTypeIdOptions);

            // Loaded before the setting check because EmpresaTransId reuses this list even when
            // the EmpresaId list is skipped.
            var empresas = await _empresaRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();
            // If the tenant shares people between empresas, no EmpresaId list is returned. If the
            // setting is missing, it is treated as shared, so this branch is skipped.
            if (!GetSharePeopleBetweenEmpresas(tenantId.Value))
            {
                var empresaIdOptions = new RepositoryColumnOptions { ColumnName = "EmpresaId" };
                foreach (var item in empresas)
                {
                    empresaIdOptions.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
                }
                result.Add(empresaIdOptions);
            }

            // PersonType is fixed rather than read from a table: values "0", "1" and "2" with
            // localized labels, in that order.
            result.Add(new RepositoryColumnOptions
            {
                ColumnName = "PersonType",
                Options = new RepositoryColumnOptionCollection
                {
                    new RepositoryColumnOption(L("PersonType.Unknown"), "0"),
                    new RepositoryColumnOption(L("PersonType.PersonaFisica"), "1"),
                    new RepositoryColumnOption(L("PersonType.PersonaJuridica"), "2")
                }
            });

            // No TenantId condition, so every non-deleted country appears for every tenant.
            var paisesw = await _countryPrepository.GetAll()
                .AsNoTracking()
                .Where(x => !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();
            var nacionalidadOptions = new RepositoryColumnOptions { ColumnName = "NacionalidadId" };
            foreach (var item in paisesw)
            {
                nacionalidadOptions.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
            }
            result.Add(nacionalidadOptions);

            // Each descriptive list below repeats this pattern: select one partition for the
            // tenant, skip deleted rows, sort by Description, and use Description as the label.
            var sexo = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.Sexo" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            var sexoOptions = new RepositoryColumnOptions { ColumnName = "SexoId" };
            foreach (var item in sexo)
            {
                sexoOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(sexoOptions);

            // Tenant-scoped countries for PepPaisId. These can differ from the global Country list
            // used for NacionalidadId.
            var paises = await _paisRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();
            var PepPaisIdOptions = new RepositoryColumnOptions { ColumnName = "PepPaisId" };
            foreach (var item in paises)
            {
                PepPaisIdOptions.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
            }
            result.Add(PepPaisIdOptions);

            var estadoCivil = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.EstadoCivil" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            var EstadoCivilIdOptions = new RepositoryColumnOptions { ColumnName = "EstadoCivilId" };
            foreach (var item in estadoCivil)
            {
                EstadoCivilIdOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(EstadoCivilIdOptions);

            var ocupacion = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.Ocupacion" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            var OcupacionIdOptions = new RepositoryColumnOptions { ColumnName = "OcupacionId" };
            foreach (var item in ocupacion)
            {
                OcupacionIdOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(OcupacionIdOptions);

            var condlaboral = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.CondicionLaboral" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            var CondicionLaboralIdOptions = new RepositoryColumnOptions { ColumnName = "CondicionLaboralId" };
            foreach (var item in condlaboral)
            {
                CondicionLaboralIdOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(CondicionLaboralIdOptions);

            var menuOptions = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.FormaJuridica" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            var FormaJuridicaIdOptions = new RepositoryColumnOptions { ColumnName = "FormaJuridicaId" };
            foreach (var item in menuOptions)
            {
                FormaJuridicaIdOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(FormaJuridicaIdOptions);

            // Always added, whatever the sharing setting. It reuses the empresas list loaded
            // earlier, so no second query runs.
            var empresaTransIdOptions = new RepositoryColumnOptions { ColumnName = "EmpresaTransId" };
            foreach (var item in empresas)
            {
                empresaTransIdOptions.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
            }
            result.Add(empresaTransIdOptions);

            // Include loads each sucursal's Empresa, because the label reads item.Empresa.Name.
            // Sorting is by sucursal name only, so labels are not grouped by empresa.
            var sucs = await _sucursalRepository.GetAll()
                .AsNoTracking()
                .Include(x => x.Empresa)
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();
            var sucursalTransIdOptions = new RepositoryColumnOptions { ColumnName = "SucursalTransId" };
            foreach (var item in sucs)
            {
                // The label joins empresa and sucursal names, so empresa "Norte" with sucursal
                // "Centro" shows as "Norte / Centro".
                sucursalTransIdOptions.Options.Add(new RepositoryColumnOption(item.Empresa.Name + " / " + item.Name, Convert.ToString(item.Id)));
            }
            result.Add(sucursalTransIdOptions);

            var tipoSujeto = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoSujetoObligado" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            var TipoSujetoObligadoIdOptions = new RepositoryColumnOptions { ColumnName = "TipoSujetoObligadoId" };
            foreach (var item in tipoSujeto)
            {
                TipoSujetoObligadoIdOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(TipoSujetoObligadoIdOptions);

            var actividad = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.Actividad" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            var ActividadIdOptions = new RepositoryColumnOptions { ColumnName = "ActividadId" };
            foreach (var item in actividad)
            {
                ActividadIdOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(ActividadIdOptions);

            var condFiscal = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.CondicionFiscal" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            var CondicionFiscalIdOptions = new RepositoryColumnOptions { ColumnName = "CondicionFiscalId" };
            foreach (var item in condFiscal)
            {
                CondicionFiscalIdOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(CondicionFiscalIdOptions);

            // Sorted by first name, then surname, so users with the same first name are ordered by
            // surname.
            var user = await _userRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ThenBy(x => x.Surname)
                .ToListAsync();
            var oficialCuentaUserId = new RepositoryColumnOptions { ColumnName = "OficialCuentaUserId" };
            foreach (var item in user)
            {
                // Label is first name, a space, then surname, for example "Ana Ruiz". The value is
                // the user Id.
                oficialCuentaUserId.Options.Add(new RepositoryColumnOption(item.Name + " " + item.Surname, Convert.ToString(item.Id)));
            }
            result.Add(oficialCuentaUserId);

            var CanalOperacion = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.CanalOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            var CanalOperacionIdOptions = new RepositoryColumnOptions { ColumnName = "CanalOperacionId" };
            foreach (var item in CanalOperacion)
            {
                CanalOperacionIdOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(CanalOperacionIdOptions);

            var PerfilInversor = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.PerfilInversor" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            var PerfilInversorIdOptions = new RepositoryColumnOptions { ColumnName = "PerfilInversorId" };
            foreach (var item in PerfilInversor)
            {
                PerfilInversorIdOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(PerfilInversorIdOptions);

            // Runs after every built-in list, passing the tenant, the repository name and the same
            // list, so it works on the complete set before it is returned.
            DynamicFormHelpers.AddControlsOptions(tenantId.Value, "People.Customer", result);

            return result;
        }

        /// <summary>
        /// Returns CustomerDataServices for any name, because this class only claims
        /// "People.Customer".
        /// </summary>
        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            return typeof(CustomerDataServices);
        }

        /// <summary>
        /// A missing setting becomes "true". bool.TryParse ignores case, so "False" yields false,
        /// while an unparsable value such as "yes" falls back to true.
        /// </summary>
        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            return bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out var value) ? value : true;
        }
    }
}
