/*
 * Serves as the repository handler for the name "SosSgrOperacionCaptureOnly". It lists the allowed
 * values for each foreign-key column of that repository, and it names
 * SosSgrOperacionCaptureOnlyDataServices as the type that handles its data. Each option pairs a
 * display label with the entity id rendered as a string. All lookups are limited to the given
 * tenant and to rows that are not deleted. The tenant setting People.SharePeopleBetweenEmpresas
 * decides whether a PersonEmpresaId column is included.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Castle.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Sgr
{
    public class SosSgrOperacionCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
    {
        /// <summary>
        /// The only repository name this class answers for; it is matched exactly.
        /// </summary>
        private const string SosSgrOperacionCaptureOnlyRepositoryName = "SosSgrOperacionCaptureOnly";
        
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Sucursal> _sucursalRepository;
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;
        private readonly IRepository<SosMoneda, long> _sosMonedaRepository;
        private readonly IRepository<User, long> _userRepository;

        public SosSgrOperacionCaptureOnlyRepositoryServices(
            IRepository<Descriptive, long> descriptiveRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<Sucursal> sucursalRepository,
            IRepository<IdentificationType, long> identificationTypeRepository,
            IRepository<SosMoneda, long> sosMonedaRepository,
            IRepository<User, long> userRepository)
        {
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _identificationTypeRepository = identificationTypeRepository;
            _sosMonedaRepository = sosMonedaRepository;
            _userRepository = userRepository;
        }
        
        /// <summary>
        /// The tenant is ignored. The comparison is ordinal and case-sensitive, so
        /// "sossgroperacioncaptureonly" or a null name gives false.
        /// </summary>
        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            return Task.FromResult(SosSgrOperacionCaptureOnlyRepositoryName.Equals(repositoryName));
        }

        /// <summary>
        /// The result holds one entry per column, in a fixed order: OperacionTipoId,
        /// PersonIdentificationTypeId, PersonEmpresaId (only when sharing is enabled),
        /// CuentaTipoId, CuentaEmpresaId, ProductoId, OficialCuentaUserId, MonedaOperacionId,
        /// EmpresaTransaccionId and SucursalTransaccionId.
        /// </summary>
        public async override Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            // Later steps read tenantId.Value, so a tenant id must be present when this method is
            // called.
            ThrowHelper.EnsureTenantId(tenantId);
            
            var result = new List<RepositoryColumnOptions>();

            var operacionTipoId = new RepositoryColumnOptions
            {
                ColumnName = "OperacionTipoId"
            };
            // Operation types are Descriptive rows in the "Sos.TipoOperacion" partition, labelled
            // and ordered by Description. Account types and products below use the same table with
            // their own partition keys.
            foreach (var operacionTipo in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoOperacion"
                && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
            {
                // Convert.ToString renders the id as its decimal text, for example id 7 becomes
                // "7".
                operacionTipoId.Options.Add(new RepositoryColumnOption(operacionTipo.Description, Convert.ToString(operacionTipo.Id)));
            }
            result.Add(operacionTipoId);

            var personIdentificationTypeId = new RepositoryColumnOptions
            {
                ColumnName = "PersonIdentificationTypeId"
            };
            foreach (var identificationType in await _identificationTypeRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId
                && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync())
            {
                personIdentificationTypeId.Options.Add(new RepositoryColumnOption(identificationType.Name, Convert.ToString(identificationType.Id)));
            }
            result.Add(personIdentificationTypeId);

            // The companies are loaded once and reused for PersonEmpresaId, CuentaEmpresaId and
            // EmpresaTransaccionId, so these three columns always offer the same list.
            List<Empresa> empresas = await _empresaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId
                && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();
            // When the setting reads false, the PersonEmpresaId column is omitted from the result
            // entirely.
            if (GetSharePeopleBetweenEmpresas(tenantId.Value))
            {
                var personEmpresaId = new RepositoryColumnOptions
                {
                    ColumnName = "PersonEmpresaId"
                };
                foreach (var empresa in empresas)
                {
                    personEmpresaId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
                }
                result.Add(personEmpresaId);
            }

            var cuentaTipoId = new RepositoryColumnOptions
            {
                ColumnName = "CuentaTipoId"
            };
            foreach (var cuentaTipo in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoCuenta"
                && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
            {
                cuentaTipoId.Options.Add(new RepositoryColumnOption(cuentaTipo.Description, Convert.ToString(cuentaTipo.Id)));
            }
            result.Add(cuentaTipoId);
            
            var cuentaEmpresaId = new RepositoryColumnOptions
            {
                ColumnName = "CuentaEmpresaId"
            };
            foreach (var empresa in empresas)
            {
                cuentaEmpresaId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }
            result.Add(cuentaEmpresaId);

            var productoId = new RepositoryColumnOptions
            {
                ColumnName = "ProductoId"
            };
            foreach (var producto in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.Producto"
                && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
            {
                productoId.Options.Add(new RepositoryColumnOption(producto.Description, Convert.ToString(producto.Id)));
            }
            result.Add(productoId);

            var oficialCuentaUserId = new RepositoryColumnOptions
            {
                ColumnName = "OficialCuentaUserId"
            };
            foreach (var user in await _userRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId
                && !x.IsDeleted).OrderBy(x => x.Name).ThenBy(x => x.Surname).ToListAsync())
            {
                // The label joins name and surname with one space. The order is name then surname,
                // matching the user list in the settings service.
                oficialCuentaUserId.Options.Add(new RepositoryColumnOption(user.Name + " " + user.Surname, Convert.ToString(user.Id)));
            }
            result.Add(oficialCuentaUserId);

            var monedaOperacionId = new RepositoryColumnOptions
            {
                ColumnName = "MonedaOperacionId"
            };
            foreach (var monedaOperacion in await _sosMonedaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId
                && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync())
            {
                monedaOperacionId.Options.Add(new RepositoryColumnOption(monedaOperacion.Name, Convert.ToString(monedaOperacion.Id)));
            }
            result.Add(monedaOperacionId);

            var empresaTransaccionId = new RepositoryColumnOptions
            {
                ColumnName = "EmpresaTransaccionId"
            };
            foreach (var empresa in empresas)
            {
                empresaTransaccionId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }
            result.Add(empresaTransaccionId);

            var sucursalTransaccionId = new RepositoryColumnOptions
            {
                ColumnName = "SucursalTransaccionId"
            };
            // Include loads each branch's company, because the label below reads
            // sucursal.Empresa.Name. Branches are ordered by their own name, not by company.
            foreach (var sucursal in await _sucursalRepository.GetAll().AsNoTracking().Include(x => x.Empresa).Where(x => x.TenantId == tenantId
                && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync())
            {
                // A branch "Centro" of company "Acme" shows as "Acme / Centro".
                sucursalTransaccionId.Options.Add(new RepositoryColumnOption(sucursal.Empresa.Name + " / " + sucursal.Name, Convert.ToString(sucursal.Id)));
            }
            result.Add(sucursalTransaccionId);
            
            return result;
        }

        /// <summary>
        /// Every repository name maps to the same data service type.
        /// </summary>
        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            return typeof(SosSgrOperacionCaptureOnlyDataServices);
        }
        
        /// <summary>
        /// Sharing defaults to true: a missing setting becomes "true", and any value that does not
        /// parse also returns true. Only a value that parses as false turns it off.
        /// </summary>
        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            var settingValue = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId);
            if (bool.TryParse(settingValue ?? "true", out bool result))
                return result;

            return true;
        }
    }
}
