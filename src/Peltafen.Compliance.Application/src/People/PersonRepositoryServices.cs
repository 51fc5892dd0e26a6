using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Exposes the People.Person repository and its pick lists, and sends reads and writes to
    /// PersonDataServices.
    /// </summary>
    public class PersonRepositoryServices : RepositoryServices, ITransientDependency
    {
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Sucursal> _sucursalRepository;
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;

        public PersonRepositoryServices(
            IRepository<Empresa> empresaRepository,
            IRepository<Sucursal> sucursalRepository,
            IRepository<IdentificationType, long> identificationTypeRepository)
        {
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _identificationTypeRepository = identificationTypeRepository;
        }

        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            // The name match is exact and case-sensitive.
            return Task.FromResult("People.Person".Equals(repositoryName));
        }

        /// <summary>
        /// Builds the pick lists for the import columns, limited to the current tenant's
        /// non-deleted rows and sorted by name.
        /// </summary>
        public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            var result = new List<RepositoryColumnOptions>();
            var identificationTypes = await _identificationTypeRepository.GetAll().Where(x => x.TenantId == tenantId && x.IsDeleted == false).OrderBy(x => x.Name).ToListAsync();
            var cmi = new RepositoryColumnOptions
            {
                ColumnName = "IdentificationTypeId"
            };
            
            foreach (var identificationType in identificationTypes)
            {
                // Option values are ids converted to strings, so clients send back the id text and
                // not the display name.
                cmi.Options.Add(new RepositoryColumnOption(identificationType.Name, Convert.ToString(identificationType.Id)));
            }
            result.Add(cmi);

            var empresas = await _empresaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && x.IsDeleted == false).OrderBy(x => x.Name).ToListAsync();

            // EmpresaId is only offered when people are kept separate per empresa, matching when
            // PersonDataServices writes that column.
            if (!GetSharePeopleBetweenEmpresas(tenantId.Value))
            {
                var cme = new RepositoryColumnOptions
                {
                    ColumnName = "EmpresaId"
                };
                foreach (var empresa in empresas)
                {
                    cme.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
                }
                result.Add(cme);
            }

            var cmet = new RepositoryColumnOptions
            {
                ColumnName = "EmpresaTransId"
            };
            // EmpresaTransId is always offered and reuses the same empresa list as EmpresaId.
            foreach (var empresa in empresas)
            {
                cmet.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }
            result.Add(cmet);

            // Empresa is included because each branch label is "empresa name / branch name", which
            // keeps branches with the same name apart.
            var sucursales = await _sucursalRepository.GetAll().AsNoTracking().Include(x => x.Empresa).Where(x => x.TenantId == tenantId && x.IsDeleted == false).OrderBy(x => x.Name).ToListAsync();
            var cmst = new RepositoryColumnOptions
            {
                ColumnName = "SucursalTransId"
            };
            foreach (var sucursal in sucursales)
            {
                cmst.Options.Add(new RepositoryColumnOption($"{sucursal.Empresa.Name} / {sucursal.Name}", Convert.ToString(sucursal.Id)));
            }
            result.Add(cmst);


            // Below is an example about overriding column metadata pulled by default from
            // repositories RepositoryColumnInfo definitions, in this case this is the most
            // representative use case since the the options type is provided to let developers
            // define the column a String variant type.
            //
            // NOTE: additional to setting 'Options' collection AND adding, removing or editing
            // its options, it's also possible to generate a new one and assign it to the properties
            // Options, even in case of the column doesn't have previous options.
            //
            // It's important to remark that using any enum type is a very special case and in all
            // case it's needed to have an static collection of options or at least to generate
            // the collection on the execution, remember that enums are special types in which
            // there's no any benefit about maintain database data to describe the values set,
            // as alternative we can use RawTables but even in this case, when the process assign
            // the clr enum type to a dynamic property the type will be converted to the underlying
            // type which could imply using raw values in case of unexpected behaviors happen in
            // the client side implementation.
            //
            // Another thing to consider is that the framework doesn't handle Localization of the
            // options provided in these cases, in fact the localization will be implemented over
            // enum values in general.
            var cmpt = new RepositoryColumnOptions
            {
                ColumnName = "PersonType",
                // Using a collection initializer would be more clear, but is hiding the purpose if
                // you're reading about this code for first time.
                Options = new RepositoryColumnOptionCollection()
            };
            // These values are stored as the PersonType byte; the labels are localized here
            // because the framework does not localize these options.
            cmpt.Options.Add(new RepositoryColumnOption(L("Person_Unknown"), "0"));
            cmpt.Options.Add(new RepositoryColumnOption(L("Person_PersonaFisica"), "1"));
            cmpt.Options.Add(new RepositoryColumnOption(L("Person_PersonaJuridica"), "2"));
            result.Add(cmpt);
            return result;
        }
        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            return typeof(PersonDataServices);
        }

        /// <summary>
        /// Reads the setting on every call, unlike PersonDataServices, which caches it, using the
        /// same default of true for missing or invalid values.
        /// </summary>
        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            string value;

            value = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true";
            if (Boolean.TryParse(value, out bool shareBetweenEmpresas))
            {
                return shareBetweenEmpresas;
            }
            return true;
        }
    }
}
