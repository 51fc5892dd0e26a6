/*
 * Builds the list of selectable options, as display-text and value pairs, for one column of an
 * operation dataset, picking the source by the column's name. Most recognised columns run one
 * read-only query against a repository field. The query keeps only rows of the given tenant that
 * are not flagged deleted, sorts them by display text and returns each entity's id as a string
 * value. Risk-level columns get a fixed, localized six-step scale instead of a query. Any other
 * column name gets an empty array.
 */
using Abp;
using System.Threading.Tasks;
using Abp.Dependency;
using Peltafen.Compliance.SosModule.Parametrization;
using System.Linq;
using Peltafen.Compliance.Commons;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService  : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// The checks run in order and the first matching name returns. string.Equals on a literal
        /// is an ordinal, case-sensitive comparison, so "productoid" matches nothing. A null
        /// ColumnName also matches nothing and ends at the empty array, while a null dataSetColumn
        /// throws a NullReferenceException on the first check.
        /// </summary>
        public async Task<NameValue[]> GetPspOperacionValueOptionsAsync(int tenantId, Data.InfoServices.DataSetColumn dataSetColumn)
        {
            if ("OperacionTipoId".Equals(dataSetColumn.ColumnName))
            {
                // Several catalogs share the descriptive repository and differ only by
                // PartitionKey, so the partition filter is what keeps one catalog's rows out of
                // another's list. AsNoTracking keeps these read-only rows out of the change
                // tracker. The sort runs in the query, before the projection to NameValue.
                var entityType = await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "Sos.TipoOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, x.Id.ToString()))
                    .ToArrayAsync();

                return entityType;
            }
            if ("ProductoId".Equals(dataSetColumn.ColumnName))
            {
                var entityType = await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, x.Id.ToString()))
                    .ToArrayAsync();

                return entityType;
            }
            if ("ModalidadPagoId".Equals(dataSetColumn.ColumnName))
            {
                var entityType = await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "Sos.ModalidadPago" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, x.Id.ToString()))
                    .ToArrayAsync();

                return entityType;
            }
            if ("CanalOperacionId".Equals(dataSetColumn.ColumnName))
            {
                // This catalog and the next one are read from "People." partitions rather than
                // "Sos." ones, so their rows sit under a different partition prefix in the same
                // repository.
                var entityType = await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "People.CanalOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, x.Id.ToString()))
                    .ToArrayAsync();

                return entityType;
            }
            if ("ActividadPersonaId".Equals(dataSetColumn.ColumnName))
            {
                var entityType = await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "People.Actividad" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, x.Id.ToString()))
                    .ToArrayAsync();

                return entityType;
            }
            if ("MonedaOperacionId".Equals(dataSetColumn.ColumnName))
            {
                // Currencies, companies, branches and countries have their own repositories and
                // are labelled and sorted by Name rather than Description.
                var entityType = await _sosMonedaRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Name)
                    .Select(x => new NameValue(x.Name, x.Id.ToString()))
                    .ToArrayAsync();

                return entityType;
            }
            if ("EmpresaTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                var entityType = await _empresaRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Name)
                    .Select(x => new NameValue(x.Name, x.Id.ToString()))
                    .ToArrayAsync();

                return entityType;
            }
            if ("SucursalTransaccionId".Equals(dataSetColumn.ColumnName))
            {
                var entityType = await _sucursalRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Name)
                    .Select(x => new NameValue(x.Name, x.Id.ToString()))
                    .ToArrayAsync();

                return entityType;
            } 
            // Origin and destination columns use the same country list, so both offer identical
            // options.
            if ("PaisOrigenId".Equals(dataSetColumn.ColumnName) || "PaisDestinoId".Equals(dataSetColumn.ColumnName))
            {
                var entityType = await _paisRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Name)
                    .Select(x => new NameValue(x.Name, x.Id.ToString()))
                    .ToArrayAsync();

                return entityType;
            }
            // Both CBU type columns read the single "Sos.TipoCbuCvu" partition, so origin and
            // destination offer the same choices.
            if ("TipoCbuOrigenId".Equals(dataSetColumn.ColumnName) || "TipoCbuDestinoId".Equals(dataSetColumn.ColumnName))
            {
                var entityType = await _descriptiveRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.PartitionKey == "Sos.TipoCbuCvu" && x.TenantId == tenantId && !x.IsDeleted)
                    .OrderBy(x => x.Description)
                    .Select(x => new NameValue(x.Description, x.Id.ToString()))
                    .ToArrayAsync();

                return entityType;
            }
            // These names are full dotted column paths, unlike the short names above. Each, plus
            // "RiskAssessmentIgr", shares one fixed scale that has no tenant filter.
            if ("Sos.Psp.Operacion.OperacionTipoId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "Sos.Psp.Operacion.ProductoId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "Sos.Psp.Operacion.ModalidadPagoId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "Sos.Psp.Operacion.CanalOperacionId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "Sos.Psp.Operacion.ActividadPersonaId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "Sos.Psp.Operacion.PaisOrigenId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "Sos.Psp.Operacion.PaisDestinoId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "Sos.Psp.Operacion.TipoCbuOrigenId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "Sos.Psp.Operacion.TipoCbuDestinoId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                "RiskAssessmentIgr".Equals(dataSetColumn.ColumnName)
                )
            {
                // Values are the strings "0" through "5", listed in numeric order rather than
                // sorted by label. Only the label text comes from the LGlobals lookup of
                // "Lbl.RiskLevel.N". For example, the entry for level 3 has value "3" and the text
                // found under "Lbl.RiskLevel.3".
                var entityType = new NameValue[] {
                    new NameValue(LGlobals("Lbl.RiskLevel.0"), "0"),
                    new NameValue(LGlobals("Lbl.RiskLevel.1"), "1"),
                    new NameValue(LGlobals("Lbl.RiskLevel.2"), "2"),
                    new NameValue(LGlobals("Lbl.RiskLevel.3"), "3"),
                    new NameValue(LGlobals("Lbl.RiskLevel.4"), "4"),
                    new NameValue(LGlobals("Lbl.RiskLevel.5"), "5")
                };
                return entityType;
            }

            // An unrecognised column gives an empty array rather than null, so callers can
            // enumerate the result without a null check.
            return new NameValue[] { };
        }
    }
}
