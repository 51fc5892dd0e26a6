/*
 * Supplies the selectable name/value options for a data set column, chosen by the column's exact
 * name. Three lookup columns read the tenant's rows from one partition of the descriptive
 * repository. Three risk-level columns get a fixed, localized scale, and any other name yields an
 * empty array.
 */
using Abp;
using Abp.AutoMapper;
using Abp.Dependency;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.InfoServices;
namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Names are matched with string.Equals, which is ordinal and case-sensitive. A null
        /// ColumnName matches nothing and falls through to the empty array.
        /// </summary>
        public async Task<NameValue[]> GetCuentaPersonValueOptionsAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            if ("TipoCuentaId".Equals(dataSetColumn.ColumnName))
            {
                // Each option shows the row's Description and carries its Id as text, so Id 7
                // becomes "7". Rows are ordered by Description and read untracked. Under EF Core's
                // default null semantics, a null tenantId matches rows whose TenantId is null.
                return await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x =>
                    x.PartitionKey == "Sos.TipoCuenta" &&
                    x.TenantId == tenantId &&
                    !x.IsDeleted
                )
                .OrderBy(x => x.Description)
                .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                .ToArrayAsync();
            }
            // Same query as above; only the partition key differs.
            if ("TipoRelacionId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x =>
                    x.PartitionKey == "Sos.TipoRelacionCuentaPerson" &&
                    x.TenantId == tenantId &&
                    !x.IsDeleted
                )
                .OrderBy(x => x.Description)
                .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                .ToArrayAsync();
            }
            if ("TipoFirmanteId".Equals(dataSetColumn.ColumnName))
            {
                return await _descriptiveRepository.GetAll()
                .AsNoTracking()
                .Where(x =>
                    x.PartitionKey == "Sos.TipoFirmanteCuentaPerson" &&
                    x.TenantId == tenantId &&
                    !x.IsDeleted
                )
                .OrderBy(x => x.Description)
                .Select(x => new NameValue(x.Description, Convert.ToString(x.Id)))
                .ToArrayAsync();
            }
            if (
                "Sos.CuentaPerson.TipoCuentaId.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "Sos.CuentaPerson.TipoRelacionId.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "Sos.CuentaPerson.TipoFirmanteId.RiskLevel".Equals(dataSetColumn.ColumnName)
            )
            {
                // Values are the levels "0" through "5" as strings, each labelled by the global
                // localization key of the same number.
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
            // Unrecognised column names get an empty array, not null.
            return Array.Empty<NameValue>();
        }
    }
}
