/*
 * Supplies the selectable options (display name plus id as text) for one column of a dataset,
 * picking the data source by the column's name. Lookup columns read the given tenant's non-deleted
 * rows from a descriptive, currency, company or branch repository. These reads run without change
 * tracking and are sorted by display name. Risk-level columns get a fixed localized scale, and any
 * other column gets an empty array.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Column names are matched exactly and case-sensitively with string.Equals, so a null or
        /// differently cased ColumnName matches no branch and ends in the empty array. A null
        /// dataSetColumn throws before any branch runs.
        /// </summary>
        public async Task<NameValue[]> GetSgrOperacionValueOptionsAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            // Operation types and products share the descriptive repository and are told apart
            // only by PartitionKey, so the key string must match how those rows were stored.
            if ("OperacionTipoId".Equals(dataSetColumn.ColumnName))
            {
                // Ids become strings so every branch returns the same NameValue shape whatever the
                // source key type.
                return await _descriptiveRepository.GetAll().AsNoTracking()
                    .Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue
                    {
                        Name = x.Description,
                        Value = Convert.ToString(x.Id)
                    })
                    .ToArrayAsync();
            }
            else if ("ProductoId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll().AsNoTracking()
                    .Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue
                    {
                        Name = x.Description,
                        Value = Convert.ToString(x.Id)
                    })
                    .ToArrayAsync();
            }
            else if ("MonedaOperacionId".Equals(dataSetColumn.ColumnName))
            {
                // Currencies, companies and branches have their own repositories and sort by Name
                // instead of Description.
                return await _sosMonedaRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .Select(x => new NameValue
                {
                    Name = x.Name,
                    Value = Convert.ToString(x.Id)
                })
                .ToArrayAsync();
            }
            else if ("EmpresaTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                return await _empresaRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .Select(x => new NameValue
                {
                    Name = x.Name,
                    Value = Convert.ToString(x.Id)
                })
                .ToArrayAsync();
            }
            else if ("SucursalTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                return await _sucursalRepository.GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .Select(x => new NameValue
                {
                    Name = x.Name,
                    Value = Convert.ToString(x.Id)
                })
                .ToArrayAsync();
            }
            else if ("Sos.Sgr.Operacion.OperacionTipoId.RiskLevel".Equals(dataSetColumn.ColumnName)
                    || "Sos.Sgr.Operacion.ProductoId.RiskLevel".Equals(dataSetColumn.ColumnName)
                    || "RiskAssessmentIgr".Equals(dataSetColumn.ColumnName))
            {
                // This branch makes no database call. The same six options serve all three risk
                // columns, values "0" to "5" in ascending order, with labels taken from the
                // matching Lbl.RiskLevel.N localization key.
                return new[]
                {
                    new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"),
                    new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"),
                    new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"),
                    new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"),
                    new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"),
                    new NameValue(LGlobals("Lbl.RiskLevel.5"), "5")
                };
            }
            // Unrecognized columns return a shared empty array rather than null, so callers can
            // enumerate the result without checks.
            return Array.Empty<NameValue>();
        }
    }
}
