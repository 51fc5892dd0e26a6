/*
 * Builds the list of selectable options (display text and value) for one data-set column, picking
 * the list by the column's exact name. Most lookup columns read rows of a shared descriptive table
 * filtered by a partition key. Currency, company, branch and province columns each read their own
 * repository. Risk-level columns get a fixed 0–5 scale with localized labels. Database lists hold
 * only rows of the given tenant that are not soft-deleted, sorted by display text, and carry the
 * row Id as a string value.
 */
using System;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using MPA = Microsoft.Data.SqlClient;
using Abp.Extensions;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Abp.Linq.Extensions;
using Abp.Domain.Uow;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.EntityFrameworkCore.Repositories;
using Microsoft.AspNetCore.Hosting;
using Peltafen.Compliance.Storage;
using Castle.MicroKernel.Registration;
using Abp.AutoMapper;
using Abp;
using System.Security.Claims;
using Castle.Core.Resource;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Throws if dataSetColumn is null. A null or unmatched ColumnName matches no branch and
        /// falls through to the empty array at the end.
        /// </summary>
        public async Task<NameValue[]> GetCvaOperacionValueOptionsAsync(DataSetColumn dataSetColumn, int? tenantId)
        {
            // string.Equals is ordinal and case-sensitive, so "operaciontipoid" would match
            // nothing and yield an empty list.
            if ("OperacionTipoId".Equals(dataSetColumn.ColumnName))
            {
                // Sorting happens before the projection, so the database orders by Description.
                // The option value is the Id as text, e.g. Id 42 becomes "42", which callers must
                // parse back to match stored column values.
                var items = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            if ("ProductoId".Equals(dataSetColumn.ColumnName))
            {
                // Same query shape as the branch above, differing only in the partition key; each
                // descriptive branch keeps this shape and changes only the key.
                var items = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            if ("OrigenFondosId".Equals(dataSetColumn.ColumnName))
            {
                var items = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.OrigenFondos" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            if ("ModalidadPagoId".Equals(dataSetColumn.ColumnName))
            {
                var items = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.ModalidadPago" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            if ("CanalOperacionId".Equals(dataSetColumn.ColumnName))
            {
                // This partition key uses the "People." prefix rather than "Sos.", so these
                // channel options come from a different group of descriptive rows than the other
                // lookups here.
                var items = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "People.CanalOperacion" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            if ("MonedaOperacionId".Equals(dataSetColumn.ColumnName))
            {
                // Currency, company and branch lists use their entity's Name as both the sort key
                // and the display text, with the same tenant and soft-delete filter as the
                // descriptive lookups.
                var items = await _sosMonedaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).Select(x => new NameValue(x.Name, Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            if ("EmpresaTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                var items = await _empresaRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).Select(x => new NameValue(x.Name, Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            if ("SucursalTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                var items = await _sucursalRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).Select(x => new NameValue(x.Name, Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            if ("IdentificacionConcesionarioId".Equals(dataSetColumn.ColumnName))
            {
                var items = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.IdentificacionConcesionario" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            if ("ProvinciaConcesionarioId".Equals(dataSetColumn.ColumnName))
            {
                // Display text joins country and province, e.g. country "Chile" and province
                // "Maule" give "Chile / Maule". Rows are sorted by province name alone, so
                // provinces of different countries interleave in the list.
                var items = await _provinciaRepository.GetAll().AsNoTracking().Include(x => x.Pais).Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).Select(x => new NameValue(string.Format("{0} / {1}", x.Pais.Name, x.Name), Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            if ("VehiculoTipoId".Equals(dataSetColumn.ColumnName))
            {
                var items = await _descriptiveRepository.GetAll().AsNoTracking().Where(x => x.PartitionKey == "Sos.TipoVehiculo" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).Select(x => new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();

                return items;
            }

            // These names refer to the risk level attached to each lookup column above, plus the
            // column named "RiskAssessmentIgr". All of them share one scale, so adding a new
            // risk-level column only needs its name appended here.
            if ("Sos.Cva.Operacion.OperacionTipoId.RiskLevel".Equals(dataSetColumn.ColumnName) || "Sos.Cva.Operacion.ProductoId.RiskLevel".Equals(dataSetColumn.ColumnName) || "Sos.Cva.Operacion.OrigenFondosId.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "Sos.Cva.Operacion.ModalidadPagoId.RiskLevel".Equals(dataSetColumn.ColumnName) || "Sos.Cva.Operacion.CanalOperacionId.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "Sos.Cva.Operacion.IdentificacionConcesionarioId.RiskLevel".Equals(dataSetColumn.ColumnName) || "Sos.Cva.Operacion.ProvinciaConcesionarioId.RiskLevel".Equals(dataSetColumn.ColumnName)
                || "Sos.Cva.Operacion.VehiculoTipoId.RiskLevel".Equals(dataSetColumn.ColumnName) || "RiskAssessmentIgr".Equals(dataSetColumn.ColumnName))
            {
                // Built in memory without a database call. The values are the strings "0" through
                // "5", and each label is looked up under the key "Lbl.RiskLevel.N" for the same N.
                return new NameValue[]{
                        new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"),
                        new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"),
                        new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"),
                        new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"),
                        new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"),
                        new NameValue(LGlobals("Lbl.RiskLevel.5"), "5")
                };
            }

            // An unrecognized column gets an empty array, never null, so callers can enumerate the
            // result without a null check.
            return Array.Empty<NameValue>();
        }
    }
}
