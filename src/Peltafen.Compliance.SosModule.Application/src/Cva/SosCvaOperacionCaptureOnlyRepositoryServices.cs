/*
 * Supplies the dropdown choices for the columns of the repository named
 * "SosCvaOperacionCaptureOnly" and points that repository at its data service type.
 * GetColumnsOptionsAsync runs one read-only query per catalog, each filtered to the caller's
 * tenant and to rows not marked deleted and sorted by display text. Each catalog becomes one
 * column entry whose options pair a label with the row id as a string. Several columns come from
 * one shared descriptive catalog told apart by PartitionKey. The company list is loaded once and
 * reused for every company column. The people-company column is added only when the tenant setting
 * read by GetSharePeopleBetweenEmpresas comes out true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Cva
{
    /// <seealso cref="Peltafen.Compliance.Data.RepositoryServices" />
    /// <seealso cref="Abp.Dependency.ITransientDependency" />
    public class SosCvaOperacionCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
    {
        /// <summary>
        /// One repository serves many catalogs here, each selected by a PartitionKey string such as
        /// "Sos.TipoOperacion" or "Sos.Producto", so a wrong key silently yields an empty option
        /// list.
        /// </summary>
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        /// <summary>
        /// Uses the int-keyed IRepository form, so company ids are int, which matches
        /// EmpresaTransaccionId on the data model.
        /// </summary>
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Sucursal> _sucursalRepository;
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;
        private readonly IRepository<SosMoneda, long> _sosMonedaRepository;
        private readonly IRepository<User, long> _userRepository;
        private readonly IRepository<Provincia, long> _provinciaRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="SosCvaOperacionCaptureOnlyRepositoryServices"/> class.
        /// </summary>
        /// <param name="descriptiveRepository">The descriptive repository.</param>
        /// <param name="empresaRepository">The empresa repository.</param>
        /// <param name="sucursalRepository">The sucursal repository.</param>
        /// <param name="identificationTypeRepository">The identification type repository.</param>
        /// <param name="sosMonedaRepository">The sos moneda repository.</param>
        /// <param name="userRepository">The user repository.</param>
        /// <param name="provinciaRepository">The provincia repository.</param>
        public SosCvaOperacionCaptureOnlyRepositoryServices(IRepository<Descriptive, long> descriptiveRepository, 
            IRepository<Empresa> empresaRepository, 
            IRepository<Sucursal> sucursalRepository, 
            IRepository<IdentificationType, long> identificationTypeRepository,
            IRepository<SosMoneda, long> sosMonedaRepository, 
            IRepository<User, long> userRepository,
            IRepository<Provincia, long> provinciaRepository)
        {
            // Only stores the injected repositories; no query runs until GetColumnsOptionsAsync is
            // called.
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _identificationTypeRepository = identificationTypeRepository;
            _sosMonedaRepository = sosMonedaRepository;
            _userRepository = userRepository;
            _provinciaRepository = provinciaRepository;
        }

        /// <summary>
        /// Does the service repository asynchronous.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="repositoryName">Name of the repository.</param>
        /// <returns></returns>
        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            // The literal is the receiver of Equals, so a null repositoryName returns false
            // instead of throwing; the comparison is ordinal and case-sensitive, and tenantId is
            // not used.
            return Task.FromResult("SosCvaOperacionCaptureOnly".Equals(repositoryName));
        }

        /// <summary>
        /// Gets the columns options asynchronous.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="repositoryName">Name of the repository.</param>
        /// <returns></returns>
        public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            // The queries below compare against tenantId, and the setting lookup further down
            // reads tenantId.Value, which throws on a null nullable; this check runs before
            // either.
            tenantId.EnsureTenantId();

            // The order of the Add calls below fixes the order of columns in the returned list.
            var result = new List<RepositoryColumnOptions>();

            // Descriptive-backed columns use Description as the label and Id as the value, e.g. a
            // row with Id 12 and Description "Compra" becomes the option ("Compra", "12").
            var operacionTipoId = new RepositoryColumnOptions { ColumnName = "OperacionTipoId" };
          
            // AsNoTracking fits because rows are only read for labels; an empty result still adds
            // the column, just with no options.
            var operacionTipos = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            
            foreach (var item in operacionTipos)
            {
                operacionTipoId.Options.Add(new RepositoryColumnOption(item.Description, item.Id.ToString()));
            }
            
            result.Add(operacionTipoId);

            var personIdentificationTypeId = new RepositoryColumnOptions { ColumnName = "PersonIdentificationTypeId" };
            
            var identificationTypes = await _identificationTypeRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();
            
            foreach (var item in identificationTypes)
            {
                personIdentificationTypeId.Options.Add(new RepositoryColumnOption(item.Name, item.Id.ToString()));
            }
            
            result.Add(personIdentificationTypeId);

            // Loaded once, ahead of the setting check, and reused for PersonEmpresaId,
            // CuentaEmpresaId and EmpresaTransaccionId, so all three offer the same companies in
            // the same name order.
            var empresas = await _empresaRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            // When the setting is false the PersonEmpresaId column is left out of the result
            // entirely, rather than added with no options.
            if (GetSharePeopleBetweenEmpresas(tenantId.Value))
            {
                var personEmpresaId = new RepositoryColumnOptions { ColumnName = "PersonEmpresaId" };

                foreach (var item in empresas)
                {
                    personEmpresaId.Options.Add(new RepositoryColumnOption(item.Name, item.Id.ToString()));
                }

                result.Add(personEmpresaId);
            }
            
            var cuentaTipoId = new RepositoryColumnOptions { ColumnName = "CuentaTipoId" };
           
            var cuentaTipos = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoCuenta" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
           
            foreach (var item in cuentaTipos)
            {
                cuentaTipoId.Options.Add(new RepositoryColumnOption(item.Description, item.Id.ToString()));
            }
            
            result.Add(cuentaTipoId);

            // Unlike PersonEmpresaId, this column does not depend on the sharing setting.
            var cuentaEmpresaId = new RepositoryColumnOptions { ColumnName = "CuentaEmpresaId" };
            
            foreach (var item in empresas)
            {
                cuentaEmpresaId.Options.Add(new RepositoryColumnOption(item.Name, item.Id.ToString()));
            }
            
            result.Add(cuentaEmpresaId);

            var productoId = new RepositoryColumnOptions { ColumnName = "ProductoId" };
           
            var productos = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            
            foreach (var item in productos)
            {
                productoId.Options.Add(new RepositoryColumnOption(item.Description, item.Id.ToString()));
            }
            
            result.Add(productoId);

            var origenFondosId = new RepositoryColumnOptions { ColumnName = "OrigenFondosId" };
            
            var origenFondosItems = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.OrigenFondos" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
           
            foreach (var item in origenFondosItems)
            {
                origenFondosId.Options.Add(new RepositoryColumnOption(item.Description, item.Id.ToString()));
            }
            
            result.Add(origenFondosId);

            var modalidadPagoId = new RepositoryColumnOptions { ColumnName = "ModalidadPagoId" };
           
            var modalidadPagos = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.ModalidadPago" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            
            foreach (var item in modalidadPagos)
            {
                modalidadPagoId.Options.Add(new RepositoryColumnOption(item.Description, item.Id.ToString()));
            }
            
            result.Add(modalidadPagoId);

            var canalOperacionId = new RepositoryColumnOptions { ColumnName = "CanalOperacionId" };
            
            // This catalog is read from a "People." partition rather than a "Sos." one, so its
            // entries are kept under the People module's key.
            var canalOperacionItems = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.CanalOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            
            foreach (var item in canalOperacionItems)
            {
                canalOperacionId.Options.Add(new RepositoryColumnOption(item.Description, item.Id.ToString()));
            }
            
            result.Add(canalOperacionId);

            var monedaOperacionId = new RepositoryColumnOptions { ColumnName = "MonedaOperacionId" };
           
            var monedas = await _sosMonedaRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();
           
            foreach (var item in monedas)
            {
                monedaOperacionId.Options.Add(new RepositoryColumnOption(item.Name, item.Id.ToString()));
            }
          
            result.Add(monedaOperacionId);

            var empresaTransaccionId = new RepositoryColumnOptions { ColumnName = "EmpresaTransaccionId" };
          
            foreach (var item in empresas)
            {
                empresaTransaccionId.Options.Add(new RepositoryColumnOption(item.Name, item.Id.ToString()));
            }
          
            result.Add(empresaTransaccionId);

            var sucursalTransaccionId = new RepositoryColumnOptions { ColumnName = "SucursalTransaccionId" };

            // Empresa is included because each label joins company and branch names, e.g. company
            // "Norte" and branch "Centro" give "Norte / Centro". Sorting is by branch name only,
            // so equally named branches of different companies sit together.
            var sucrsales = await _sucursalRepository.GetAll()
                .AsNoTracking()
                .Include(x => x.Empresa)
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            foreach (var item in sucrsales)
            {
                sucursalTransaccionId.Options.Add(new RepositoryColumnOption($"{item.Empresa.Name} / {item.Name}", item.Id.ToString()));
            }
            
            result.Add(sucursalTransaccionId);

            var identificacionConcesionarioId = new RepositoryColumnOptions { ColumnName = "IdentificacionConcesionarioId" };
            
            var identificacionConcesionarios = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.IdentificacionConcesionario" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            
            foreach (var item in identificacionConcesionarios)
            {
                identificacionConcesionarioId.Options.Add(new RepositoryColumnOption(item.Description, item.Id.ToString()));
            }
            
            result.Add(identificacionConcesionarioId);

            var provinciaConcesionarioId = new RepositoryColumnOptions { ColumnName = "ProvinciaConcesionarioId" };
            
            // Pais is included so labels read "country / province". The sort uses the province
            // name alone, not the combined label.
            var provincias = await _provinciaRepository.GetAll()
                .AsNoTracking()
                .Include(x => x.Pais)
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();
            
            foreach (var item in provincias)
            {
                provinciaConcesionarioId.Options.Add(new RepositoryColumnOption($"{item.Pais.Name} / {item.Name}", item.Id.ToString()));
            }
            
            result.Add(provinciaConcesionarioId);

            // The column is named "VehiculoTipoId", matching the data model property, even though
            // the local variable is named tipoVehiculoId.
            var tipoVehiculoId = new RepositoryColumnOptions { ColumnName = "VehiculoTipoId" };
            
            var vehiculoTipos = await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoVehiculo" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
           
            foreach (var item in vehiculoTipos)
            {
                tipoVehiculoId.Options.Add(new RepositoryColumnOption(item.Description, item.Id.ToString()));
            }
           
            result.Add(tipoVehiculoId);

            // The result holds 12 columns, or 13 when people are shared between companies.
            return result;
        }

        /// <summary>
        /// Gets the type of the repository data service.
        /// </summary>
        /// <param name="repositoryName">Name of the repository.</param>
        /// <returns></returns>
        public override System.Type GetRepositoryDataServiceType(string repositoryName)
        {
            // Ignores repositoryName and returns the same type for any name; routing by name
            // happens in DoesServiceRepositoryAsync.
            return typeof(SosCvaOperacionCaptureOnlyDataServices);
        }
        
        /// <summary>
        /// A missing setting (null) falls back to "true". A value bool.TryParse rejects also
        /// returns true. Parsing ignores case and surrounding whitespace, so "False" gives false
        /// while "no" or "0" gives true.
        /// </summary>
        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            bool sharePeopleBetweenEmpresas;

            if (!bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out sharePeopleBetweenEmpresas))
            {
                return true;
            }

            return sharePeopleBetweenEmpresas;
        }
    }
}
