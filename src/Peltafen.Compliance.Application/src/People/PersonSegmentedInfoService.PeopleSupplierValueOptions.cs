/*
 * Builds the choice list (display text and stored value) for one column of the supplier data set,
 * scoped to a tenant. The column name is tested in a fixed order. Yes/no flag columns get a fixed
 * pair. Lookup columns are read from the descriptive repository, and risk-level columns get a
 * fixed scale. Any other column falls through to the dynamic form options.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Matching is exact and case-sensitive on ColumnName, and the first match wins, so a name
        /// reaches the dynamic form lookup only if no earlier branch claims it.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_PeopleSupplierAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            // Values are the strings "False" and "True", so they compare against a boolean
            // rendered as text.
            if ("EsPep".Equals(dataSetColumn.ColumnName) || "EsSujetoObligado".Equals(dataSetColumn.ColumnName))
            {
                return new NameValue[]
                {
                    new NameValue(LGlobal("Lbl.No"), "False"),
                    new NameValue(LGlobal("Lbl.Yes"), "True")
                };
            }
            if ("FormaJuridicaId".Equals(dataSetColumn.ColumnName))
            {
                // Each lookup branch reads only rows of its partition for this tenant that are not
                // soft-deleted, sorts them by description and returns the row Id as a string; with
                // no matching rows the result is an empty array.
                return await _descriptiveRepository.GetAll().AsNoTracking()
                    .Where(x => x.PartitionKey == "People.FormaJuridica" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                    .ToArrayAsync();
            }
            if ("ActividadId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll().AsNoTracking()
                    .Where(x => x.PartitionKey == "People.Actividad" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                    .ToArrayAsync();
            }
            if ("CondicionFiscalId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll().AsNoTracking()
                    .Where(x => x.PartitionKey == "People.CondicionFiscal" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                    .ToArrayAsync();
            }
            if ("TipoSujetoObligadoId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll().AsNoTracking()
                    .Where(x => x.PartitionKey == "People.TipoSujetoObligado" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                    .ToArrayAsync();
            }
            // These risk-level columns are matched by their fully qualified data set names rather
            // than short column names.
            if ("DS.People.Supplier.FormaJuridicaId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "DS.People.Supplier.ActividadId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "DS.People.Supplier.CondicionLaboralId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "DS.People.Supplier.CondicionFiscalId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "DS.People.Supplier.TipoSujetoObligadoId.RiskLevel".Equals(dataSetColumn.ColumnName))
            {
                // Six levels, with values "0" through "5", each labeled from its own localized
                // key.
                return new NameValue[]
                {
                    new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"),
                    new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"),
                    new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"),
                    new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"),
                    new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"),
                    new NameValue(LGlobals("Lbl.RiskLevel.5"), "5")
                };
            }
            // tenantId must have a value here; a null tenantId makes .Value throw
            // InvalidOperationException.
            var result = DynamicFormHelpers.GetOptions(tenantId.Value, "People.Supplier", dataSetColumn.ColumnName);
            // Turns a null result into an empty array, so callers always get an array.
            return result != null ? result : Array.Empty<NameValue>();
        }
    }
}
