/*
 * Supplies the per-tenant drop-down option lists for the columns of the repository named
 * "SosPspOperacionCaptureOnly", and names the data-service type that handles its rows.
 * DoesServiceRepositoryAsync decides whether a repository name belongs to this class.
 * GetColumnsOptionsAsync reads lookup rows from six repositories and turns each set into
 * label/value pairs grouped by column name. GetRepositoryDataServiceType returns the data-service
 * type. Whether the PersonEmpresaId column appears depends on a tenant setting read through the
 * inherited SettingManager.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.SosModule.Psp
{
    /// <summary>
    /// Registered through ITransientDependency, so ABP's container creates a new instance for each
    /// resolution. It keeps no per-call state beyond the injected repositories.
    /// </summary>
    public class SosPspOperacionCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
    {
        #region Fields

        /// <summary>
        /// A shared lookup table split by PartitionKey. This one repository serves six of the
        /// option columns, each selected by a different partition.
        /// </summary>
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<Pais, long> _paisRepository;
        /// <summary>
        /// Empresa and Sucursal use the single-generic IRepository, so their Ids are int, unlike
        /// the long-keyed lookups around them.
        /// </summary>
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Sucursal> _sucursalRepository;
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;
        private readonly IRepository<SosMoneda, long> _sosMonedaRepository;

        #endregion

        #region Constructors

        public SosPspOperacionCaptureOnlyRepositoryServices(
            IRepository<Descriptive, long> descriptiveRepository,
            IRepository<Pais, long> paisReposiory,
            IRepository<Empresa> empresaRepository,
            IRepository<Sucursal> sucursalRepository,
            IRepository<IdentificationType, long> identificationTypeRepository,
            IRepository<SosMoneda, long> sosMonedaRepository)
        {
            _descriptiveRepository = descriptiveRepository;
            _paisRepository = paisReposiory;
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _identificationTypeRepository = identificationTypeRepository;
            _sosMonedaRepository = sosMonedaRepository;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The name match is exact and case-sensitive, so a null or differently cased name returns
        /// false. The tenant id plays no part. The result is wrapped in a completed task because no
        /// I/O is needed.
        /// </summary>
        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            return Task.FromResult("SosPspOperacionCaptureOnly".Equals(repositoryName));
        }

        /// <summary>
        /// Builds one RepositoryColumnOptions per lookup column, in the order they are added to the
        /// result. Each option's label is the row's Description or Name, and its value is the row's
        /// Id as a string; for example, a row with Id 42 and Description "A" gives ("A", "42").
        /// Every query keeps only the tenant's rows that are not soft-deleted, sorted by label, and
        /// reads them with AsNoTracking so the change tracker does not track the entities. An empty
        /// lookup yields a column with no options rather than dropping the column.
        /// </summary>
        public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            //Obtener opciones de dataComboboxRepositories        
            ThrowHelper.EnsureTenantId(tenantId);

            var result = new List<RepositoryColumnOptions>();

            var operacionTipoId = new RepositoryColumnOptions { ColumnName = "OperacionTipoId" };
            foreach (var c in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
            {
                operacionTipoId.Options.Add(new RepositoryColumnOption(c.Description, Convert.ToString(c.Id)));
            }
            result.Add(operacionTipoId);

            var personIdentificationTypeId = new RepositoryColumnOptions { ColumnName = "PersonIdentificationTypeId" };
            foreach (var i in await _identificationTypeRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync())
            {
                personIdentificationTypeId.Options.Add(new RepositoryColumnOption(i.Name, Convert.ToString(i.Id)));
            }
            result.Add(personIdentificationTypeId);

            // Companies are loaded once and reused for up to three columns (PersonEmpresaId,
            // CuentaEmpresaId, EmpresaTransaccionId), so each of them gets the same list in the
            // same order.
            var empresas = await _empresaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();

            // tenantId.Value relies on the tenant check above, since reading Value of a null int?
            // throws InvalidOperationException. When the setting is false, PersonEmpresaId is left
            // out of the result entirely rather than returned empty.
            if (GetSharePeopleBetweenEmpresas(tenantId.Value))
            {
                var personEmpresaId = new RepositoryColumnOptions { ColumnName = "PersonEmpresaId" };
                foreach (var empresa in empresas)
                {
                    personEmpresaId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
                }
                result.Add(personEmpresaId);
            }

            var cuentaTipoId = new RepositoryColumnOptions { ColumnName = "CuentaTipoId" };
            foreach (var c in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoCuenta" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
            {
                cuentaTipoId.Options.Add(new RepositoryColumnOption(c.Description, Convert.ToString(c.Id)));
            }
            result.Add(cuentaTipoId);

            var cuentaEmpresaId = new RepositoryColumnOptions { ColumnName = "CuentaEmpresaId" };
            foreach (var empresa in empresas)
            {
                cuentaEmpresaId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }
            result.Add(cuentaEmpresaId);

            var productoId = new RepositoryColumnOptions { ColumnName = "ProductoId" };
            foreach (var p in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
            {
                productoId.Options.Add(new RepositoryColumnOption(p.Description, Convert.ToString(p.Id)));
            }
            result.Add(productoId);

            var modalidadPagoId = new RepositoryColumnOptions { ColumnName = "ModalidadPagoId" };
            foreach (var m in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.ModalidadPago" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
            {
                modalidadPagoId.Options.Add(new RepositoryColumnOption(m.Description, Convert.ToString(m.Id)));
            }
            result.Add(modalidadPagoId);


            var canalOperacionId = new RepositoryColumnOptions { ColumnName = "CanalOperacionId" };
            foreach (var co in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "People.CanalOperacion" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
            {
                canalOperacionId.Options.Add(new RepositoryColumnOption(co.Description, Convert.ToString(co.Id)));
            }
            result.Add(canalOperacionId);

            var actividadPersonaId = new RepositoryColumnOptions { ColumnName = "ActividadPersonaId" };
            foreach (var a in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "People.Actividad" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
            {
                actividadPersonaId.Options.Add(new RepositoryColumnOption(a.Description, Convert.ToString(a.Id)));
            }
            result.Add(actividadPersonaId);

            var monedaOperacionId = new RepositoryColumnOptions { ColumnName = "MonedaOperacionId" };
            foreach (var m in await _sosMonedaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync())
            {
                monedaOperacionId.Options.Add(new RepositoryColumnOption(m.Name, Convert.ToString(m.Id)));
            }
            result.Add(monedaOperacionId);

            var empresaTransaccionId = new RepositoryColumnOptions { ColumnName = "EmpresaTransaccionId" };
            foreach (var empresa in empresas)
            {
                empresaTransaccionId.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }
            result.Add(empresaTransaccionId);

            var sucursalTransaccionId = new RepositoryColumnOptions { ColumnName = "SucursalTransaccionId" };
            // Include loads each branch's Empresa in the same query so that s.Empresa is populated
            // for the label, which reads "company / branch", e.g. "A / Centro". Sorting uses the
            // branch name only, so branches of different companies interleave.
            foreach (var s in await _sucursalRepository.GetAll().AsNoTracking().Include(x => x.Empresa).Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync())
            {
                sucursalTransaccionId.Options.Add(new RepositoryColumnOption($"{s.Empresa.Name} / {s.Name}", Convert.ToString(s.Id)));
            }
            result.Add(sucursalTransaccionId);

            // Countries are fetched once, and the same list feeds both PaisOrigenId and
            // PaisDestinoId.
            var paises = await _paisRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();

            var paisOrigenId = new RepositoryColumnOptions { ColumnName = "PaisOrigenId" };
            foreach (var p in paises)
            {
                paisOrigenId.Options.Add(new RepositoryColumnOption(p.Name, Convert.ToString(p.Id)));
            }

            result.Add(paisOrigenId);

            var paisDestinoId = new RepositoryColumnOptions { ColumnName = "PaisDestinoId" };
            foreach (var p in paises)
            {
                paisDestinoId.Options.Add(new RepositoryColumnOption(p.Name, Convert.ToString(p.Id)));
            }

            result.Add(paisDestinoId);

            // The "Sos.TipoCbuCvu" list is read once and used for both TipoCbuOrigenId and
            // TipoCbuDestinoId, giving the two columns identical options.
            var listaDescriptivaTipoCbuCvu = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoCbuCvu" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync();

            var tipocbuOrigen = new RepositoryColumnOptions { ColumnName = "TipoCbuOrigenId" };
            foreach (var c in listaDescriptivaTipoCbuCvu)
            {
                tipocbuOrigen.Options.Add(new RepositoryColumnOption(c.Description, Convert.ToString(c.Id)));
            }
            result.Add(tipocbuOrigen);

            var tipocbuDestino = new RepositoryColumnOptions { ColumnName = "TipoCbuDestinoId" };
            foreach (var c in listaDescriptivaTipoCbuCvu)
            {
                tipocbuDestino.Options.Add(new RepositoryColumnOption(c.Description, Convert.ToString(c.Id)));
            }
            result.Add(tipocbuDestino);

            return result;
        }

        /// <summary>
        /// The repository name is ignored; every call returns
        /// SosPspOperacionCaptureOnlyDataServices.
        /// </summary>
        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            return typeof(SosPspOperacionCaptureOnlyDataServices);
        }

        /// <summary>
        /// Reads the tenant setting "People.SharePeopleBetweenEmpresas" and defaults to true. A
        /// missing (null) value becomes "true", and any text that bool.TryParse rejects also yields
        /// true. bool.TryParse ignores case and surrounding whitespace, so "FALSE" gives false,
        /// while "0" or "no" fail to parse and give true.
        /// </summary>
        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            var setting = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId);
            if (bool.TryParse(setting ?? "true", out bool result))
            {
                return result;
            }

            return true;
        }

        #endregion

    }
}
