/*
 * Supplies the drop-down choices for the "People.Domicilio.CaptureOnly" capture repository and
 * names the data service that stores its rows. GetColumnsOptionsAsync builds lists for these
 * columns, in order: identification types, companies, countries, provinces, address type and risk
 * level. Each list is filtered to the caller's tenant and leaves out soft-deleted rows. The
 * company list is added only when the tenant does not share people between companies. Each
 * option's value is the entity id as a string, or a fixed numeric code for the two enum-like
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Localization;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.People
{
    public class DomicilioCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
    {
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Pais, long> _paisRepository;
        private readonly IRepository<Provincia, long> _provinciaRepository;

        public DomicilioCaptureOnlyRepositoryServices(
            IRepository<IdentificationType, long> identificationTypeRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<Pais, long> paisRepository,
            IRepository<Provincia, long> provinciaRepository)
        {
            LocalizationSourceName = "People";
            _identificationTypeRepository = identificationTypeRepository;
            _empresaRepository = empresaRepository;
            _paisRepository = paisRepository;
            _provinciaRepository = provinciaRepository;
        }

        /// <summary>
        /// Claims only the exact, case-sensitive repository name; tenantId plays no part in the
        /// answer.
        /// </summary>
        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            return Task.FromResult("People.Domicilio.CaptureOnly".Equals(repositoryName));
        }

        public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            // The later tenantId.Value calls rely on this check having passed.
            ThrowHelper.EnsureTenantId(tenantId);

            var result = new List<RepositoryColumnOptions>();

            var identificationTypes = await _identificationTypeRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            var idTypeOptions = new RepositoryColumnOptions { ColumnName = "IdentificationTypeId" };
            foreach (var t in identificationTypes) idTypeOptions.Options.Add(new RepositoryColumnOption(t.Name, Convert.ToString(t.Id)));
            result.Add(idTypeOptions);

            // When people are shared, a person is not tied to one company, so no EmpresaId column
            // is offered. The EmpresaId list appears only when the setting resolves to false.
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

            var paises = await _paisRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();
            var paisOptions = new RepositoryColumnOptions { ColumnName = "PaisId" };
            foreach (var p in paises) paisOptions.Options.Add(new RepositoryColumnOption(p.Name, Convert.ToString(p.Id)));
            result.Add(paisOptions);

            // Provinces are loaded unsorted because their label is built below from the country
            // name, and sorting must use that combined text.
            var provincias = await _provinciaRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .ToListAsync();

            var provSortedOptions = new List<RepositoryColumnOption>(32);
            foreach (var item in provincias)
            {
                // Uses the already loaded country list instead of querying again. A province whose
                // country is missing or soft-deleted gets no country name.
                var pais = paises.FirstOrDefault(x => x.Id == item.PaisId);
                // For example, a province "A" in country "B" shows as "A / B". A missing country
                // gives "A / ", since a null interpolates as empty text.
                var text = $"{item.Name} / {pais?.Name}";
                provSortedOptions.Add(new RepositoryColumnOption(text, Convert.ToString(item.Id)));
            }
            var provOptions = new RepositoryColumnOptions { ColumnName = "ProvinciaId" };
            // Sorting by label orders provinces by province name first and country name second.
            foreach (var option in provSortedOptions.OrderBy(x => x.Text))
            {
                provOptions.Options.Add(option);
            }
            result.Add(provOptions);

            // Address types use the fixed codes 0, 1 and 2 rather than database ids. Their labels
            // come from this class's "People" source.
            result.Add(new RepositoryColumnOptions { ColumnName = "Tipo", Options = new RepositoryColumnOptionCollection()
            {
                new RepositoryColumnOption(L("DomicilioType.Laboral"), "0"),
                new RepositoryColumnOption(L("DomicilioType.Legal"), "1"),
                new RepositoryColumnOption(L("DomicilioType.Personal"), "2"),
            } });

            // Risk levels 0 to 5 take their labels from the shared "Globals" source through
            // LGlobal, not from "People".
            result.Add(new RepositoryColumnOptions { ColumnName = "RiskLevel", Options = new RepositoryColumnOptionCollection
            {
                new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.0"), "0"),
                new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.1"), "1"),
                new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.2"), "2"),
                new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.3"), "3"),
                new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.4"), "4"),
                new RepositoryColumnOption(LGlobal("Lbl.RiskLevel.5"), "5"),
            } });

            return result;
        }

        /// <summary>
        /// Returns the same data service for every repository name, because only one name is
        /// claimed above.
        /// </summary>
        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            return typeof(DomicilioCaptureOnlyDataServices);
        }

        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            // A missing setting counts as "true", and a value that bool.TryParse rejects also
            // yields true, so sharing is the default.
            string saveOption = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true";
            if (bool.TryParse(saveOption, out var saveOptionValue)) return saveOptionValue;
            return true;
        }
        private string LGlobal(string n) => LocalizationManager.GetString("Globals", n);
    }
}
