/*
 * Builds the list of selectable name/value options for one column of a dataset, picked by the
 * column's exact name. Lookup columns read rows from a repository for the given tenant, skip
 * soft-deleted rows, sort by display text and return each row's Id as a string value. The three
 * risk-level columns get a fixed, localized 0–5 scale instead of a query. Any other column gets an
 * empty array.
 */
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.UI;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.SosModule.Parametrization;
namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService :
        SosSegmentedInfoServiceBase,
        ITransientDependency

    {
        /// <summary>
        /// dataSetColumn must not be null, since its ColumnName is read before any check. A null
        /// ColumnName matches none of the literals and falls through to the empty result.
        /// </summary>
        public virtual async Task<NameValue[]> GetConcesionariosOperacionValueOptionsAsync(int? tenantId, DataSetColumn dataSetColumn)
        {

            // Each test calls Equals on the string literal, so matching is exact and
            // case-sensitive: "operaciontipoid" matches nothing and gets no options.
            if ("OperacionTipoId".Equals(dataSetColumn.ColumnName))
            {
                // Operation types and products share one descriptive repository and differ only by
                // PartitionKey. An Id of 12 with description "Venta" becomes the pair ("Venta",
                // "12").
                return await _descriptiveRepository.GetAll()
                                          .AsNoTracking()
                                          .Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                                          .OrderBy(x => x.Description)
                                          .Select(x => new NameValue(x.Description, System.Convert.ToString(x.Id)))
                                          .ToArrayAsync();
            }

            else if ("ProductoId".Equals(dataSetColumn.ColumnName))
            {
                // Same query as the operation-type branch, but limited to the product partition.
                return await _descriptiveRepository.GetAll()
                                          .AsNoTracking()
                                          .Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted)
                                          .OrderBy(x => x.Description)
                                          .Select(x => new NameValue(x.Description, System.Convert.ToString(x.Id)))
                                          .ToArrayAsync();
            }
            else if ("MonedaOperacionId".Equals(dataSetColumn.ColumnName))
            {
                // Currencies, companies and branches each have their own repository and are sorted
                // and labelled by Name instead of Description.
                return await _sosMonedaRepository.GetAll()
                                          .AsNoTracking()
                                          .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                                          .OrderBy(x => x.Name)
                                          .Select(x => new NameValue(x.Name, System.Convert.ToString(x.Id)))
                                          .ToArrayAsync();
            }

            else if ("EmpresaTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                return await _empresaRepository.GetAll()
                                          .AsNoTracking()
                                          .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                                          .OrderBy(x => x.Name)
                                          .Select(x => new NameValue(x.Name, System.Convert.ToString(x.Id)))
                                          .ToArrayAsync();
            }

            else if ("SucursalTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                return await _sucursalRepository.GetAll()
                                          .AsNoTracking()
                                          .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                                          .OrderBy(x => x.Name)
                                          .Select(x => new NameValue(x.Name, System.Convert.ToString(x.Id)))
                                          .ToArrayAsync();
            }

            else if ("Sos.Concesionarios.Operacion.OperacionTipoId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                     "Sos.Concesionarios.Operacion.ProductoId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                     "RiskAssessmentIgr".Equals(dataSetColumn.ColumnName))
            {
                // The two per-lookup risk-level columns and RiskAssessmentIgr share one scale.
                // Values are the strings "0" to "5", and labels come from the Lbl.RiskLevel.N
                // keys. No tenant filter applies here.
                return new NameValue[] {
                    new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"),
                    new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"),
                    new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"),
                    new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"),
                    new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"),
                    new NameValue(LGlobals("Lbl.RiskLevel.5"), "5")
                };
            }

            // Unmatched columns get an empty array rather than null, so callers can enumerate the
            // result without checking.
            return new NameValue[] { };
        }
    }
}
