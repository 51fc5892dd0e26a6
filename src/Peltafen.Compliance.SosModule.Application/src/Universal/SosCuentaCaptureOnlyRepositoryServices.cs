/*
 * Exposes the SosCuenta repository to the generic repository layer. It claims only that exact
 * name, supplies choice lists for the TipoCuentaId and EmpresaId columns from the tenant's
 * non-deleted records, and names SosCuentaCaptureOnlyDataServices as the type that performs
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Dependency;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosCuentaCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
    {
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<Empresa> _empresaRepository;

        public SosCuentaCaptureOnlyRepositoryServices(IRepository<Descriptive, long> descriptiveRepository, IRepository<Empresa> empresaRepository)
        {
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
        }

        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            // Ordinal, case-sensitive match; a null name returns false.
            return Task.FromResult("SosCuenta".Equals(repositoryName));
        }

        public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            var result = new List<RepositoryColumnOptions>();

            var tipoCuenta = new RepositoryColumnOptions { ColumnName = "TipoCuentaId" };
            // Each option shows the Description and carries the Id as text, which is the value
            // written to TipoCuentaId. No ordering is applied, so the order is whatever the
            // database returns.
            var descriptives = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoCuenta" && x.TenantId == tenantId && !x.IsDeleted).ToListAsync();

            foreach (var item in descriptives)
            {
                tipoCuenta.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }

            result.Add(tipoCuenta);

            var empresa = new RepositoryColumnOptions { ColumnName = "EmpresaId" };
            // Empresas are sorted by Name, and each option value is the Id as a string.
            var empresas = await _empresaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();

            foreach (var item in empresas)
            {
                empresa.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
            }

            result.Add(empresa);

            return result;
        }

        /// <summary>
        /// repositoryName is not checked here; the name check lives in DoesServiceRepositoryAsync.
        /// </summary>
        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            return typeof(SosCuentaCaptureOnlyDataServices);
        }
    }
}
