/*
 * Describes the "SosCuentaPersonCaptureOnly" capture repository. It claims that name, supplies
 * pick-list options for its id columns and names SosCuentaPersonCaptureOnlyDataServices as the
 * writer. Options come from the tenant's non-deleted descriptive, company and identification type
 * rows, each sorted by display text. PersonEmpresaId is offered only when
 * People.SharePeopleBetweenEmpresas is false. The data service reads that column only in the same
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Abp;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Dependency;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Localization;
using Peltafen.Compliance.SosModule;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosCuentaPersonCaptureOnlyRepositoryServices : Peltafen.Compliance.Data.RepositoryServices, ITransientDependency
    {
        /// <summary>
        /// Descriptive rows serve three lists here, told apart by PartitionKey: account types,
        /// relation types and signer types.
        /// </summary>
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;

        public SosCuentaPersonCaptureOnlyRepositoryServices(IRepository<Descriptive, long> descriptiveRepository, IRepository<Empresa> empresaRepository, IRepository<IdentificationType, long> identificationTypeRepository)
        {
            _descriptiveRepository = descriptiveRepository; _empresaRepository = empresaRepository;
            _identificationTypeRepository = identificationTypeRepository;
        }

        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            // Exact, case-sensitive comparison. A null or differently cased name returns false.
            return Task.FromResult("SosCuentaPersonCaptureOnly".Equals(repositoryName));
        }

        /// <summary>
        /// Every option pairs the display text with the row's Id converted to a string. That string
        /// is the value the data service later reads back as TipoCuentaId, EmpresaId and so on.
        /// </summary>
        public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            var result = new List<RepositoryColumnOptions>();

            // Tipo Cuenta
            var tipoCuenta = new RepositoryColumnOptions { ColumnName = "TipoCuentaId" };
            foreach (var i in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoCuenta" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
                tipoCuenta.Options.Add(new RepositoryColumnOption(i.Description, Convert.ToString(i.Id)));
            result.Add(tipoCuenta);

            // Empresa
            var empresaId = new RepositoryColumnOptions { ColumnName = "EmpresaId" };
            // Materialized once and reused for PersonEmpresaId, so both columns list the same
            // companies in the same order.
            var empresas = await _empresaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();
            foreach (var i in empresas)
                empresaId.Options.Add(new RepositoryColumnOption(i.Name, Convert.ToString(i.Id)));
            result.Add(empresaId);

            // Tipo de Identificacion
            var identificationTypes = new RepositoryColumnOptions { ColumnName = "IdentificationTypeId" };
            foreach (var i in await _identificationTypeRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync())
                identificationTypes.Options.Add(new RepositoryColumnOption(i.Name, Convert.ToString(i.Id)));
            result.Add(identificationTypes);

            // Reads the same setting key and default as the data service. The two sides agree on
            // whether a person is scoped to a company.
            if (!GetSharePeopleBetweenEmpresas(tenantId.Value))
            {
                // Empresa de la persona asociada
                var personEmpresaId = new RepositoryColumnOptions { ColumnName = "PersonEmpresaId" };
                foreach (var i in empresas)
                    personEmpresaId.Options.Add(new RepositoryColumnOption(i.Name, Convert.ToString(i.Id)));
                result.Add(personEmpresaId);
            }

            // Tipo de Relación de la persona con la cuenta
            var tipoRelacionId = new RepositoryColumnOptions { ColumnName = "TipoRelacionId" };
            foreach (var i in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoRelacionCuentaPerson" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
                tipoRelacionId.Options.Add(new RepositoryColumnOption(i.Description, Convert.ToString(i.Id)));
            result.Add(tipoRelacionId);

            // Tipo de Firmante de la persona con la cuenta
            var tipoFirmanteId = new RepositoryColumnOptions { ColumnName = "TipoFirmanteId" };
            foreach (var i in await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoFirmanteCuentaPerson" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync())
                tipoFirmanteId.Options.Add(new RepositoryColumnOption(i.Description, Convert.ToString(i.Id)));
            result.Add(tipoFirmanteId);
            return result;
        }

        /// <summary>
        /// A missing setting and unparseable text both yield true, so people are shared unless the
        /// tenant explicitly sets false.
        /// </summary>
        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            return bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out var value) ? value : true;
        }

        public override System.Type GetRepositoryDataServiceType(string repositoryName)
        {
            // repositoryName is ignored. This service always reports the same data service type.
            return typeof(SosCuentaPersonCaptureOnlyDataServices);
        }
    }

}
