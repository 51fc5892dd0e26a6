/*
 * Describes the supplier capture repository to a generic repository framework: it claims one
 * repository name, builds the selectable options for its lookup columns, and names the
 * data-service type that handles its rows. GetColumnsOptionsAsync loads tenant-scoped, non-deleted
 * lookup rows from four repositories, orders them by display text, and turns each list into a
 * column of label/value pairs with ids converted to strings. Whether an EmpresaId column is
 * offered depends on a tenant setting read through GetSharePeopleBetweenEmpresas. A separate model
 * class groups the DTOs that make up a supplier's due diligence document.
 */
using Peltafen.Compliance;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Commons;
using System.Linq;

namespace Peltafen.Compliance.People.Suppliers
{
    /// <summary>
    /// Groups a supplier with its bank accounts, documents, addresses, corporate structure, due
    /// diligence processes and dynamic form view. List properties start as empty lists so callers
    /// can add to them without null checks; the single-object properties start as null.
    /// </summary>
    class SupplierDueDilligenceDocModel
    {
        public DueDilligence.DueDilligenceProcessDto DueDilligenceProcess { get; set; }
        public List<SupplierBankAccountDto> BankAccounts { get; set; } = new List<SupplierBankAccountDto>();
        public SupplierDto Supplier { get; set; }
        public List<SupplierDocumentDto> Documents { get; set; } = new List<SupplierDocumentDto>();
        public List<DomicilioDto> Domicilios { get; set; } = new List<DomicilioDto>();
        public List<Structures.CorporateStructureDto> CorporateStructure { get; set; } = new List<Structures.CorporateStructureDto>();
        public List<SupplierDueDilligenceProcessDto> DueDilligenceProcesses { get; set; } = new List<SupplierDueDilligenceProcessDto>();
        public Data.DynamicForms.FormView SupplierDynamicFormView { get; set; }
    }

    /// <summary>
    /// Registered with ABP as a transient dependency, so each resolution gets a new instance that
    /// keeps no state between calls beyond its injected repositories.
    /// </summary>
    public class SupplierRepositoryServices : RepositoryServices, ITransientDependency
    {
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Sucursal> _sucursalRepository;
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;

        public SupplierRepositoryServices(
            IRepository<Empresa> empresaRepository,
            IRepository<Sucursal> sucursalRepository,
            IRepository<Descriptive, long> descriptiveRepository,
            IRepository<IdentificationType, long> identificationTypeRepository)
        {
            // The L(...) calls that label the PersonType options resolve their text from this
            // "People" localization source.
            LocalizationSourceName = "People";
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _descriptiveRepository = descriptiveRepository;
            _identificationTypeRepository = identificationTypeRepository;
        }

        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            // Uses an exact, case-sensitive comparison against one name; any other name, including
            // null, gives false.
            return Task.FromResult("People.Supplier.CaptureOnly".Equals(repositoryName));
        }

        public override async Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            // Runs before any query because the code below reads tenantId.Value, which throws on a
            // null tenant id.
            ThrowHelper.EnsureTenantId(tenantId);

            var result = new List<RepositoryColumnOptions>();

            // Each option uses the name as its label and the id as its string value, e.g. id 7
            // becomes "7". An empty list still adds the column, just with no options.
            var identificationTypeList = await _identificationTypeRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();
            var identificationTypeColumnOptions = new RepositoryColumnOptions
            {
                ColumnName = "IdentificationTypeId",
            };
            foreach (var item in identificationTypeList)
            {
                identificationTypeColumnOptions.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
            }
            result.Add(identificationTypeColumnOptions);

            // Loaded once and reused for both the EmpresaId and EmpresaTransId columns, so it is
            // queried even when the EmpresaId column is left out.
            var empresaList = await _empresaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();
            // The EmpresaId column is offered only when the tenant setting parses to false; when
            // people are shared between empresas the column is omitted.
            if (!this.GetSharePeopleBetweenEmpresas(tenantId.Value))
            {
                var empresaColumnOptions = new RepositoryColumnOptions
                {
                    ColumnName = "EmpresaId",
                };
                foreach (var item in empresaList)
                {
                    empresaColumnOptions.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
                }
                result.Add(empresaColumnOptions);
            }

            // PersonType options are fixed rather than read from the database: values "0", "1" and
            // "2" with localized labels.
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

            // Unlike EmpresaId, this column is always added, whatever the sharing setting says.
            var transEmpresaColumnOptions = new RepositoryColumnOptions
            {
                ColumnName = "EmpresaTransId",
            };
            foreach (var item in empresaList)
            {
                transEmpresaColumnOptions.Options.Add(new RepositoryColumnOption(item.Name, Convert.ToString(item.Id)));
            }
            result.Add(transEmpresaColumnOptions);

            // Include is needed because each label concatenates the branch's Empresa name, e.g.
            // company "North" and branch "Center" give "North / Center". Sorting is by branch name
            // only, so branches of different companies interleave.
            var sucursalList = await _sucursalRepository.GetAll().AsNoTracking().Include(x => x.Empresa).Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();
            var transSucursalColumnOptions = new RepositoryColumnOptions
            {
                ColumnName = "SucursalTransId",
            };
            foreach (var item in sucursalList)
            {
                transSucursalColumnOptions.Options.Add(new RepositoryColumnOption(item.Empresa.Name + " / " + item.Name, Convert.ToString(item.Id)));
            }
            result.Add(transSucursalColumnOptions);

            // The Descriptive table holds several lookup lists distinguished by PartitionKey; this
            // and the next three queries each filter one key and order by Description.
            var formaJuridicaList = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "People.FormaJuridica" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync();
            var formaJuridicaColumnOptions = new RepositoryColumnOptions
            {
                ColumnName = "FormaJuridicaId",
            };
            foreach (var item in formaJuridicaList)
            {
                formaJuridicaColumnOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(formaJuridicaColumnOptions);

            var actividadList = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "People.Actividad" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync();
            var actividadColumnOptions = new RepositoryColumnOptions
            {
                ColumnName = "ActividadId",
            };
            foreach (var item in actividadList)
            {
                actividadColumnOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(actividadColumnOptions);

            var condicionFiscalList = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "People.CondicionFiscal" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync();
            var condicionFiscalColumnOptions = new RepositoryColumnOptions
            {
                ColumnName = "CondicionFiscalId",
            };
            foreach (var item in condicionFiscalList)
            {
                condicionFiscalColumnOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(condicionFiscalColumnOptions);

            var tipoSujetoObligadoList = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "People.TipoSujetoObligado" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync();
            var tipoSujetoObligadoColumnOptions = new RepositoryColumnOptions
            {
                ColumnName = "TipoSujetoObligadoId",
            };
            foreach (var item in tipoSujetoObligadoList)
            {
                tipoSujetoObligadoColumnOptions.Options.Add(new RepositoryColumnOption(item.Description, Convert.ToString(item.Id)));
            }
            result.Add(tipoSujetoObligadoColumnOptions);


            // Custom form fields come from the "People.Supplier" form, whose controls the supplier
            // repository adds as columns.
            DynamicFormHelpers.AddControlsOptions(tenantId.Value, "People.Supplier", result);

            // Columns come back in the order they were appended, with the dynamic form columns
            // last.
            return result;
        }

        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            // Returns the same type for every repository name; the name is not checked here.
            return typeof(SupplierDataServices);
        }

        private bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            // A missing setting falls back to "true", and a value bool.TryParse cannot read also
            // yields true; only a value such as "false" or "False" gives false, while "no" gives
            // true.
            return bool.TryParse(SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true", out var sharePeopleBetweenEmpresas)
                ? sharePeopleBetweenEmpresas
                : true;
        }
    }

}
