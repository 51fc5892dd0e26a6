/*
 * Describes the columns of the repository named "People.CorporateStructure.CaptureOnly": it claims
 * that name, lists the allowed values of each coded column as a label plus an id string, and names
 * CorporateStructureCaptureOnlyDataServices as the type that handles the data.
 * GetColumnsOptionsAsync builds these lists in a fixed order. Its values come from the tenant's
 * non-deleted identification types, companies and descriptive catalogs, plus three localized fixed
 * values. The EmpresaId column is added only when the tenant's setting for sharing people between
 * empresas resolves to false.
 */
using Abp.Dependency;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.People.Structures
{
    /// <summary>
    /// Registered through ABP's ITransientDependency, so each resolution gets a new instance; it
    /// holds no state beyond the injected repositories.
    /// </summary>
    public class CorporateStructureCaptureOnlyRepositoryServices : RepositoryServices, ITransientDependency
    {
        /// <summary>
        /// Source of the EmpresaId options, read only when people are not shared between empresas.
        /// </summary>
        private readonly Abp.Domain.Repositories.IRepository<Empresa> _empresaRepository;
        /// <summary>
        /// One table holds several catalogs, told apart by PartitionKey; this method reads five of
        /// them.
        /// </summary>
        private readonly Abp.Domain.Repositories.IRepository<Descriptive, long> _descriptiveRepository;
        private readonly Abp.Domain.Repositories.IRepository<IdentificationType, long> _identificationTypeRepository;

        public CorporateStructureCaptureOnlyRepositoryServices(
            Abp.Domain.Repositories.IRepository<Empresa> empresaRepository,
            Abp.Domain.Repositories.IRepository<Descriptive, long> descriptiveRepository,
            Abp.Domain.Repositories.IRepository<IdentificationType, long> identificationTypeRepository
            )
        {
            // Makes L(...) look up keys such as "CorporateStructure.Repos.RelatedPersonType.0" in
            // the "People" localization source.
            LocalizationSourceName = "People";
            _empresaRepository = empresaRepository;
            _descriptiveRepository = descriptiveRepository;
            _identificationTypeRepository = identificationTypeRepository;
        }

        public override Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName)
        {
            // Exact, case-sensitive match on the literal, so a null or differently cased name
            // yields false.
            return Task.FromResult("People.CorporateStructure.CaptureOnly".Equals(repositoryName));
        }

        public async override Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName)
        {
            // Must run before tenantId.Value is read further down; a null tenant never reaches the
            // queries.
            ThrowHelper.EnsureTenantId(tenantId);
            var columns = new List<RepositoryColumnOptions>();

            /* identificación */
            var tipoIdentificaciones =
                await _identificationTypeRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();
            // Both identification columns get the same option list, built from one query: one for
            // the company being captured and one for each related person.
            var identificationColumnOption = new RepositoryColumnOptions { ColumnName = "PersonaJuridicaIdentificationTypeId" };
            var identificationRelatedPeopleColumnOption = new RepositoryColumnOptions { ColumnName = "RelatedPersonIdentificationTypeId" };
            foreach (var repositoryColumn in tipoIdentificaciones)
            {
                // Ids are sent as strings, so an Id of 7 becomes the option value "7"; options
                // follow the name order of the query.
                identificationColumnOption.Options.Add(new RepositoryColumnOption(repositoryColumn.Name, Convert.ToString(repositoryColumn.Id)));
                identificationRelatedPeopleColumnOption.Options.Add(new RepositoryColumnOption(repositoryColumn.Name, Convert.ToString(repositoryColumn.Id)));
            }
            // When the tenant has no identification types, both columns are still added, with
            // empty option lists.
            columns.Add(identificationColumnOption);
            columns.Add(identificationRelatedPeopleColumnOption);

            /* Empresa */
            if (!GetSharePeopleBetweenEmpresas(tenantId.Value))
            {
                // This runs only when the setting resolves to false; when people are shared
                // between empresas, the EmpresaId column is left out of the result entirely.
                var clienteEmpresas = await _empresaRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();
                var columnEmpresaOption = new RepositoryColumnOptions { ColumnName = "EmpresaId" };
                foreach (var repositoryColumn in clienteEmpresas)
                {
                    columnEmpresaOption.Options.Add(new RepositoryColumnOption(repositoryColumn.Name, Convert.ToString(repositoryColumn.Id)));
                }
                columns.Add(columnEmpresaOption);
            }

            /* Member Type Option */
            columns.Add(new RepositoryColumnOptions
            {
                ColumnName = "RelatedPersonType",
                Options = new RepositoryColumnOptionCollection()
            {
                new RepositoryColumnOption(L("CorporateStructure.Repos.RelatedPersonType.0"), "0"),
                new RepositoryColumnOption(L("CorporateStructure.Repos.RelatedPersonType.1"), "1"),
                new RepositoryColumnOption(L("CorporateStructure.Repos.RelatedPersonType.2"), "2")
            }
            });

            /* TYPES */

            var tipoNominas =
                await _descriptiveRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoNomina")
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            // Each descriptive catalog gives one column: the label is Description and the value is
            // the Id as a string, in description order. An empty catalog still adds its column.
            var columnTipoNominaOption = new RepositoryColumnOptions { ColumnName = "TipoNominaId" };
            foreach (var repositoryColumn in tipoNominas)
            {
                columnTipoNominaOption.Options.Add(new RepositoryColumnOption(repositoryColumn.Description, Convert.ToString(repositoryColumn.Id)));
            }
            columns.Add(columnTipoNominaOption);

            // Same pattern as the payroll-type catalog, filtered on the
            // "People.TipoPersonaControlante" partition key.
            var tipoPersonaControlantes =
                await _descriptiveRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoPersonaControlante")
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            var columnTipoPersonaControlanteOption = new RepositoryColumnOptions { ColumnName = "TipoPersonaControlanteId" };
            foreach (var repositoryColumn in tipoPersonaControlantes)
            {
                columnTipoPersonaControlanteOption.Options.Add(new RepositoryColumnOption(repositoryColumn.Description, Convert.ToString(repositoryColumn.Id)));
            }
            columns.Add(columnTipoPersonaControlanteOption);

            /* tipo sociedad */
            var tipoSociedads =
                await _descriptiveRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoSociedad")
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            var columnTipoSociedadOption = new RepositoryColumnOptions { ColumnName = "TipoSociedadId" };
            foreach (var repositoryColumn in tipoSociedads)
            {
                columnTipoSociedadOption.Options.Add(new RepositoryColumnOption(repositoryColumn.Description, Convert.ToString(repositoryColumn.Id)));
            }
            columns.Add(columnTipoSociedadOption);

            // Partner types come from the "People.TipoSocio" partition key of the same shared
            // table.
            var tipoSocios =
                await _descriptiveRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoSocio")
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            var columnTipoSocioOption = new RepositoryColumnOptions { ColumnName = "TipoSocioId" };
            foreach (var repositoryColumn in tipoSocios)
            {
                columnTipoSocioOption.Options.Add(new RepositoryColumnOption(repositoryColumn.Description, Convert.ToString(repositoryColumn.Id)));
            }
            columns.Add(columnTipoSocioOption);

            /* tipo relación */
            var tipoRelacions =
                await _descriptiveRepository
                .GetAll()
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoRelacion")
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            // This is the last catalog column, so TipoRelacionId always ends the list.
            var columnTipoRelacionOption = new RepositoryColumnOptions { ColumnName = "TipoRelacionId" };
            foreach (var repositoryColumn in tipoRelacions)
            {
                columnTipoRelacionOption.Options.Add(new RepositoryColumnOption(repositoryColumn.Description, Convert.ToString(repositoryColumn.Id)));
            }
            columns.Add(columnTipoRelacionOption);

            // When sharing is off the order is: the two identification columns, EmpresaId,
            // RelatedPersonType, then the five catalog columns. When sharing is on, EmpresaId is
            // missing.
            return columns;
        }

        /// <summary>
        /// repositoryName is ignored; the same data-service type is returned for any name.
        /// </summary>
        public override Type GetRepositoryDataServiceType(string repositoryName)
        {
            return typeof(CorporateStructureCaptureOnlyDataServices);
        }

        bool GetSharePeopleBetweenEmpresas(int tenantId)
        {
            // A missing setting value (null) counts as "true", so people are shared by default.
            var v = SettingManager.GetSettingValueForTenant("People.SharePeopleBetweenEmpresas", tenantId) ?? "true";
            // bool.TryParse ignores case, so "False" gives false, while a value it cannot parse,
            // such as "no", also falls back to true.
            return bool.TryParse(v, out var s) ? s : true;
        }
    }
}
