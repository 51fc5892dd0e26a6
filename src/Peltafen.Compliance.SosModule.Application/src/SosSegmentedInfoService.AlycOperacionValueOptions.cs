/*
 * Builds the list of selectable options (display text plus stored value) for one column of a data
 * set, for a single tenant, picked by the column's name. Id columns are filled from lookup tables
 * queried read-only through the injected repositories, each row filtered to the tenant and to rows
 * not marked deleted. Flag columns and risk-level columns get fixed lists with localized labels.
 * Any other column name gets an empty array.
 */
using System;
using System.Threading.Tasks;
using Abp;
using Abp.Authorization;
using Microsoft.EntityFrameworkCore;
using Abp.UI;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Extensions;
using System.Linq;
using Peltafen.Compliance.Commons;
using Abp.Runtime.Caching;
using Peltafen.Compliance.Authorization.Users;
using Abp.Domain.Uow;
using Abp.Authorization.Users;
using System.Data;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Column names are matched case-sensitively against each branch in turn, and the first
        /// match decides the result. A null dataSetColumn throws on the ColumnName access. A null
        /// ColumnName matches nothing and falls through to the empty array.
        /// </summary>
        public async Task<NameValue[]> GetAlycOperacionValueOptionsAsync(int tenantId, Data.InfoServices.DataSetColumn dataSetColumn)
        {
            // Four column names share the same descriptive table and differ only in the
            // PartitionKey filter. Adding another such column means adding a branch that copies
            // this query with its own partition key.
            if ("OperacionTipoId".Equals(dataSetColumn.ColumnName))
            {
                // AsNoTracking suits this read-only use, since the entities are never modified.
                // Each option shows the row's Description and carries its Id as a string. Options
                // are ordered by Description, so equal descriptions stay indistinguishable apart
                // from their values.
                return (await _descriptiveRepository
                    .GetAll().AsNoTracking()
                    .Where(x =>
                        x.PartitionKey == "Sos.TipoOperacion"
                        && x.TenantId == tenantId
                        && !x.IsDeleted
                    )
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                    .ToArrayAsync()
                );
            }
            else if ("ProductoId".Equals(dataSetColumn.ColumnName))
            {
                // The query is the same as the one above, but with the partition key for products.
                return (await _descriptiveRepository
                    .GetAll().AsNoTracking()
                    .Where(x =>
                        x.PartitionKey == "Sos.Producto"
                        && x.TenantId == tenantId
                        && !x.IsDeleted
                    )
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                    .ToArrayAsync()
                );
            }
            else if ("OrigenFondosId".Equals(dataSetColumn.ColumnName))
            {
                // The query is the same as the one above, but filtered to the funds-origin
                // partition key.
                return (await _descriptiveRepository
                    .GetAll().AsNoTracking()
                    .Where(x =>
                        x.PartitionKey == "Sos.OrigenFondos"
                        && x.TenantId == tenantId
                        && !x.IsDeleted
                    )
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                    .ToArrayAsync()
                );
            }
            else if ("ModalidadPagoId".Equals(dataSetColumn.ColumnName))
            {
                // The query is the same as the one above, but filtered to the payment-mode
                // partition key.
                return (await _descriptiveRepository
                    .GetAll().AsNoTracking()
                    .Where(x =>
                        x.PartitionKey == "Sos.ModalidadPago"
                        && x.TenantId == tenantId
                        && !x.IsDeleted
                    )
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                    .ToArrayAsync()
                );
            }
            else if ("MonedaOperacionId".Equals(dataSetColumn.ColumnName))
            {
                // Currency options come from their own repository rather than the descriptive
                // table, so the label is Name and there is no partition key. The tenant and
                // deleted-row filters are still applied explicitly.
                return (await _sosMonedaRepository
                    .GetAll().AsNoTracking()
                    .Where(x =>
                        x.TenantId == tenantId
                        && !x.IsDeleted
                    )
                    .OrderBy(x => x.Name)
                    .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                    .ToArrayAsync()
                );
            }
            else if ("EmpresaTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                // The query has the same shape as the currency query, run against the company
                // repository.
                return (await _empresaRepository
                    .GetAll().AsNoTracking()
                    .Where(x =>
                        x.TenantId == tenantId
                        && !x.IsDeleted
                    )
                    .OrderBy(x => x.Name)
                    .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                    .ToArrayAsync()
                );
            }
            else if ("SucursalTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                // The query has the same shape as the currency query, run against the branch
                // repository.
                return (await _sucursalRepository
                    .GetAll().AsNoTracking()
                    .Where(x =>
                        x.TenantId == tenantId
                        && !x.IsDeleted
                    )
                    .OrderBy(x => x.Name)
                    .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                    .ToArrayAsync()
                );
            }
            else if ("PaisTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                // The query has the same shape as the currency query, run against the country
                // repository.
                return (await _paisRepository
                    .GetAll().AsNoTracking()
                    .Where(x =>
                        x.TenantId == tenantId
                        && !x.IsDeleted
                    )
                    .OrderBy(x => x.Name)
                    .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                    .ToArrayAsync()
                );
            }
            else if (
                "Sos.Alyc.Operacion.PaisTransaccionId.ParaisoFiscal".Equals(dataSetColumn.ColumnName)
                || "Sos.Alyc.Operacion.PaisTransaccionId.PaisNoColaborativoGAFI".Equals(dataSetColumn.ColumnName)
                || "Sos.Alyc.Operacion.CodigoSwift.ParaisoFiscal".Equals(dataSetColumn.ColumnName)
                || "Sos.Alyc.Operacion.CodigoSwift.PaisNoColaborativoGAFI".Equals(dataSetColumn.ColumnName)
            )
            {
                // Flag values are the strings "False" and "True", the same text bool.ToString
                // produces, so stored booleans rendered as strings line up with these options.
                // Only the labels are localized.
                return new NameValue[]
                {
                    new NameValue(LGlobals("Lbl.No"), "False"),
                    new NameValue(LGlobals("Lbl.Yes"), "True")
                };
            }
            else if (
                "Sos.Alyc.Operacion.OperacionTipoId.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "Sos.Alyc.Operacion.ProductoId.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "Sos.Alyc.Operacion.OrigenFondosId.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "Sos.Alyc.Operacion.ModalidadPagoId.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "Sos.Alyc.Operacion.PaisTransaccionId.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "Sos.Alyc.Operacion.CodigoSwift.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "RiskAssessmentIgr".Equals(dataSetColumn.ColumnName)
            )
            {
                // The six risk levels run from 0 to 5 and are returned in ascending order. Each
                // value is its level number as a string, and each label is looked up from a key
                // ending in that same number. For example, level 3 uses Lbl.RiskLevel.3.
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
            else
            {
                // An unrecognized column returns an empty array rather than null. Callers can
                // therefore enumerate the result without a null check.
                return new NameValue[]{};
            }
        }

    }

}
