/*
 * Supplies the drop-down choices for the "People.PersonActividad.CaptureOnly" capture repository.
 * Its rows are stored by PersonActividadCaptureOnlyDataServices, whose Upsert reads the same
 * IdentificationTypeId, EmpresaId and ActividadId columns. Each list is limited to the caller's
 * tenant and leaves out soft-deleted rows, and option values are entity ids as strings. The
 * company list is offered only when the tenant does not share people between companies. This
 * matches the data service, which uses the company in the person lookup only in that case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.People
{
    public class PersonActividadCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
    {
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Descriptive, long> _descriptiveRepository;

        public PersonActividadCaptureOnlyRepositoryServices(
            IRepository<IdentificationType, long> identificationTypeRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<Descriptive, long> descriptiveRepository)
        {
            LocalizationSourceName = "People";
            _identificationTypeRepository = identificationTypeRepository;
            _empresaRepository = empresaRepository;
            _descriptiveRepository = descriptiveRepository;
        }

        /// <summary>
        /// Claims only this exact, case-sensitive name; the tenant is not considered.
        /// </summary>
        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            return Task.FromResult("People.PersonActividad.CaptureOnly".Equals(repositoryName));
        }

        public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            // The tenantId.Value call below relies on this check.
            ThrowHelper.EnsureTenantId(tenantId);

            var result = new List<RepositoryColumnOptions>();

            var identificationTypes = await _identificationTypeRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            var idTypeOptions = new RepositoryColumnOptions { ColumnName = "IdentificationTypeId" };
            foreach (var t in identificationTypes) idTypeOptions.Options.Add(new RepositoryColumnOption(t.Name, Convert.ToString(t.Id)));
            result.Add(idTypeOptions);

            // When people are shared, the data service ignores EmpresaId, so no company list is
            // built.
            var sharePeopleBetweenEmpresas = GetSharePeopleBetweenEmpresas(tenantId.Value);
            if (!sharePeopleBetweenEmpresas)
            {
                var empresas = await _empresaRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                    .ToListAsync();
                var empresaOptions = new RepositoryColumnOptions { ColumnName = "EmpresaId" };
                foreach (var t in empresas) empresaOptions.Options.Add(new RepositoryColumnOption(t.Name, Convert.ToString(t.Id)));
                result.Add(empresaOptions);
            }

            var actividadId = new RepositoryColumnOptions { ColumnName = "ActividadId" };
            // Activities are Descriptive rows in the "People.Actividad" partition. They are
            // labelled and sorted by Description, and their ids become the ActividadId values that
            // Upsert reads.
            var actividades = await _descriptiveRepository.GetAll().AsNoTracking()
                .Where(x => x.PartitionKey == "People.Actividad" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();
            foreach (var t in actividades) actividadId.Options.Add(new RepositoryColumnOption(t.Description, Convert.ToString(t.Id)));
            result.Add(actividadId);

            return result;
        }

        /// <summary>
        /// Every repository name maps to the same data service; only one name is ever claimed.
        /// </summary>
        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            return typeof(PersonActividadCaptureOnlyDataServices);
        }

        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            // A missing setting, or one that is not a valid boolean, resolves to true, the same as
            // in the data service.
            string saveOption = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true";
            if (bool.TryParse(saveOption, out var saveOptionValue)) return saveOptionValue;
            return true;
        }
    }
}
