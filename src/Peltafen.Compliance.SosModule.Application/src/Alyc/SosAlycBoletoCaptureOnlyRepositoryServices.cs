/*
 * Supplies the choice lists for the SosAlycBoletoCaptureOnly repository and names
 * SosAlycBoletoCaptureOnlyDataService as the type that writes its rows. The lists are keyed by the
 * same column names that Upsert reads from the model: EmpresaId, CuentaTipoId, CuentaEmpresaId,
 * ProductoId and AgenteUserId. Each option's value is the entity Id as a string and its label is a
 * readable name. They are drawn from the tenant's non-deleted companies, descriptive entries and
 * users.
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

namespace Peltafen.Compliance.SosModule.Alyc
{
    public class SosAlycBoletoCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
    {
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<User, long> _userRepository;

        public SosAlycBoletoCaptureOnlyRepositoryServices(
            IRepository<Descriptive, long> descriptiveRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<User, long> userRepository)
        {
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
            _userRepository = userRepository;
        }

        /// <summary>
        /// The repository name must match exactly, including case, and any other name is declined.
        /// </summary>
        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            return Task.FromResult("SosAlycBoletoCaptureOnly".Equals(repositoryName));
        }

        /// <summary>
        /// Every query filters by the tenant and excludes soft-deleted rows. Each list is sorted by
        /// its display text before options are built, so they appear in that order.
        /// </summary>
        public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            List<RepositoryColumnOptions> result = new List<RepositoryColumnOptions>();

            // Companies are loaded once and reused for both the EmpresaId and the CuentaEmpresaId
            // lists.
            var empresas = await _empresaRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            var empresaOptions = new RepositoryColumnOptions { ColumnName = "EmpresaId" };
            foreach (var empresa in empresas)
            {
                empresaOptions.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }

            result.Add(empresaOptions);

            var cuentaTipoId = new RepositoryColumnOptions { ColumnName = "CuentaTipoId" };
            // Account types and products share the descriptive table and are told apart only by
            // PartitionKey.
            var tipoCuentaDescriptives = await _descriptiveRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoCuenta" && x.TenantId == tenantId &&
                            !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            foreach (var descriptive in tipoCuentaDescriptives)
            {
                cuentaTipoId.Options.Add(new RepositoryColumnOption(descriptive.Description, Convert.ToString(descriptive.Id)));
            }


            result.Add(cuentaTipoId);

            var cuentaEmpresaOptions = new RepositoryColumnOptions { ColumnName = "CuentaEmpresaId" };
            foreach (var empresa in empresas)
            {
                cuentaEmpresaOptions.Options.Add(new RepositoryColumnOption(empresa.Name, Convert.ToString(empresa.Id)));
            }
            result.Add(cuentaEmpresaOptions);

            var productoId = new RepositoryColumnOptions { ColumnName = "ProductoId" };
            var productoDescriptives = await _descriptiveRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId &&
                            !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            foreach (var descriptive in productoDescriptives)
            {
                productoId.Options.Add(new RepositoryColumnOption(descriptive.Description, Convert.ToString(descriptive.Id)));
            }

            result.Add(productoId);

            var agenteUserId = new RepositoryColumnOptions { ColumnName = "AgenteUserId" };
            // Users are ordered by Name and then Surname, which matches the "Name Surname" label
            // built below.
            var users = await _userRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ThenBy(x => x.Surname)
                .ToListAsync();
            foreach (var user in users)
            {
                agenteUserId.Options.Add(new RepositoryColumnOption(user.Name + " " + user.Surname, Convert.ToString(user.Id)));
            }

            result.Add(agenteUserId);

            return result;
        }

        /// <summary>
        /// The data service type is returned whatever repositoryName holds. The name check itself
        /// lives in DoesServiceRepositoryAsync.
        /// </summary>
        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            return typeof(SosAlycBoletoCaptureOnlyDataService);
        }
    }
}
