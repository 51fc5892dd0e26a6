/*
 * Supplies the selectable options for a customer data-set column as display-name/value pairs. The
 * column name is compared against a fixed set of names, and the first match either queries a
 * repository or builds a fixed, localized list. Repository-backed lists exclude soft-deleted rows,
 * are sorted by their display text and use the record id, converted to a string, as the value.
 * Every branch returns strings as values, so callers can treat all option lists the same way.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Parameterization.Geo;
using Peltafen.Compliance.People;
using Abp;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Reads dataSetColumn.ColumnName before any check, so dataSetColumn must not be null. Each
        /// comparison uses string.Equals, which is ordinal and case-sensitive, so "sexoid" matches
        /// no branch. The tenantId argument is used only by the branches that query the descriptive
        /// repository.
        /// </summary>
        public async Task<NameValue[]> GetCustomerValueOptionsAsync(Data.InfoServices.DataSetColumn dataSetColumn, int? tenantId)
        {
            #region Geographics
            if ("NacionalidadId".Equals(dataSetColumn.ColumnName))
            {
                // Countries are not filtered by tenant, unlike the descriptive lists below. A
                // country with Id 7 and Name "Chile" becomes the pair ("Chile", "7").
                return await _countryRepository.GetAll()
                .AsNoTracking()
                .Where(x => !x.IsDeleted)
                .OrderBy(x => x.Name)
                .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                .ToArrayAsync();
            }
            if ("SexoId".Equals(dataSetColumn.ColumnName))
            {
                // This branch and the other descriptive branches differ only in the PartitionKey
                // they match. Each one keeps only rows of that partition whose TenantId equals the
                // tenantId argument.
                return await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "People.Sexo" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            if ("OcupacionId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "People.Ocupacion" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            if ("CondicionLaboralId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "People.CondicionLaboral" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            // Both boolean columns share one list whose values are "False" and "True", the same
            // text that bool.ToString produces. The No option comes first.
            if ("EsPep".Equals(dataSetColumn.ColumnName) || "EsSujetoObligado".Equals(dataSetColumn.ColumnName))
            {
                return new NameValue[]
                {
                    new NameValue(LGlobals("Lbl.No"), "False"),
                    new NameValue(LGlobals("Lbl.Yes"), "True"),
                                    };
            }
            if ("TipoSujetoObligadoId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "People.TipoSujetoObligado" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            if ("ActividadId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "People.Actividad" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            if ("CondicionFiscalId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "People.CondicionFiscal" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            // Risk levels 0 through 5 use the number itself as the value. Each label key ends in
            // the same number, so level 3 pairs the "Lbl.RiskLevel.3" text with "3".
            if ("RiskAssessmentIgr".Equals(dataSetColumn.ColumnName))
            {
                return new NameValue[]
                {
                    new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"),
                    new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"),
                    new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"),
                    new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"),
                    new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"),
                    new NameValue(LGlobals("Lbl.RiskLevel.5"), "5"),
                                    };
            }

            #endregion Geographics
            // Any column name not matched above gets an empty array rather than null, so callers
            // can enumerate the result without a null check.
            return Array.Empty<NameValue>();
        }
    }
}
