/*
 * Builds the list of selectable options for a dataset column of banking operations, each option
 * pairing display text with the value to store. Lookup columns are answered from tenant-scoped
 * repositories: soft-deleted rows are left out, results are sorted by display text, and ids are
 * turned into strings. Two kinds of column get fixed localized lists instead. The branches are
 * tried in order and the first matching name wins, so one column name yields at most one list.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Dto;
using System;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.Data.Common;
using Abp.Domain.Repositories;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Editions;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Column names are matched exactly and case-sensitively. A null ColumnName matches no
        /// branch and yields an empty array, as does any name not listed here. Flag columns give
        /// No/Yes with the values "False" and "True". Risk columns give levels 0 to 5, whose values
        /// are those digits as strings.
        /// </summary>
        public async Task<NameValue[]> GetBankingOperacionValueOptionsAsync(DataSetColumn dataSetColumn, int? tenantId)
        {
            // Operation types and products share one descriptive table and are told apart by
            // PartitionKey. For example, "ProductoId" returns only rows whose PartitionKey is
            // "Sos.Producto", each shown by its Description with its Id as text.
            if ("OperacionTipoId".Equals(dataSetColumn.ColumnName))
            { return await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync(); }
            else if ("ProductoId".Equals(dataSetColumn.ColumnName))
            { return await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync(); }
            else if ("MonedaOperacionId".Equals(dataSetColumn.ColumnName))
            { return await _sosMonedaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).Select(x => new NameValue(x.Name, Convert.ToString(x.Id))).ToArrayAsync(); }
            else if ("EmpresaTransaccionId".Equals(dataSetColumn.ColumnName))
            { return await _empresaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).Select(x => new NameValue(x.Name, Convert.ToString(x.Id))).ToArrayAsync(); }
            else if ("SucursalTransaccionId".Equals(dataSetColumn.ColumnName))
            { return await _sucursalRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).Select(x => new NameValue(x.Name, Convert.ToString(x.Id))).ToArrayAsync(); }
            else if (new string[] { "Sos.Banking.Operacion.CodigoSwift.ParaisoFiscal", "Sos.Banking.Operacion.CodigoSwift.PaisNoColaborativoGAFI" }.Any(x => x == dataSetColumn.ColumnName))
            { return new NameValue[] { new NameValue(LGlobals("Lbl.No"), "False"), new NameValue(LGlobals("Lbl.Yes"), "True") }; }
            else if (new string[] { "Sos.Banking.Operacion.OperacionTipoId.RiskLevel", "Sos.Banking.Operacion.ProductoId.RiskLevel", "Sos.Banking.Operacion.CodigoSwift.RiskLevel", "RiskAssessmentIgr" }.Any(x => x == dataSetColumn.ColumnName))
            { return new NameValue[] { new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"), new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"), new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"), new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"), new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"), new NameValue(LGlobals("Lbl.RiskLevel.5"), "5") }; }
            else return Array.Empty<NameValue>();
        }
    }
}
