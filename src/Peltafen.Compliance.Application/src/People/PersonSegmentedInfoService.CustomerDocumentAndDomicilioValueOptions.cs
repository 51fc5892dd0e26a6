/*
 * Builds the selectable value options, as display-name/value pairs, for columns of customer
 * document and customer address datasets, choosing the list by the column's exact name. Lookup
 * columns read the tenant's non-deleted catalog rows without change tracking. Flag, type, state
 * and risk-level columns return fixed lists with localized labels. A column name that matches
 * nothing yields an empty array rather than null, so callers can always enumerate the result.
 */
using Abp.Dependency;

using Microsoft.EntityFrameworkCore;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Linq.Dynamic.Core;
using Abp;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
    {
        private async Task<NameValue[]> GetDSColValueOptions_PeopleCustomerDocumentAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            // Matching uses case-sensitive string Equals, so a column named "documenttypeid" falls
            // through to the empty result.
            if ("DocumentTypeId".Equals(dataSetColumn.ColumnName))
            {
                // Document types share the descriptive table with other catalogs and are picked
                // out by partition key. Sorting runs in the query before projection, and each Id
                // is stored in its string form so every option value is a string.
                return await _descriptiveRepository.GetAll().AsNoTracking().Where(x =>
                   x.PartitionKey == "People.DocumentType" &&
                   x.TenantId == tenantId &&
                   x.IsDeleted == false
               ).OrderBy(x => x.Description).Select(x => new NameValue(x.Description, System.Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("People.Customer.Document.DocumentTypeId.RiskLevel".Equals(dataSetColumn.ColumnName))
            {
                // Risk levels are the integers 0 to 5 as strings, and each label key carries the
                // same number as its value.
                return new[]
                {
                    new NameValue(LGlobals("Lbl.RiskLevel.0"),"0" ),
                    new NameValue(LGlobals("Lbl.RiskLevel.1"),"1" ),
                    new NameValue(LGlobals("Lbl.RiskLevel.2"),"2" ),
                    new NameValue(LGlobals("Lbl.RiskLevel.3"),"3" ),
                    new NameValue(LGlobals("Lbl.RiskLevel.4"),"4" ),
                    new NameValue(LGlobals("Lbl.RiskLevel.5"),"5" )
                };
            }
			else if ("Estado".Equals(dataSetColumn.ColumnName))
            {
                // The stored value is the state word itself, not an index, so filters compare
                // against that text. The label still comes from the numbered key; for example,
                // DocumentState.2 labels "Recibido".
                return new[]
                {
                   new NameValue(LGlobals("DocumentState.0"),"Pendiente" ),
                   new NameValue(LGlobals("DocumentState.1"),"Solicitado" ),
                   new NameValue(LGlobals("DocumentState.2"),"Recibido" ),
                   new NameValue(LGlobals("DocumentState.3"),"Escaneado" ),
                   new NameValue(LGlobals("DocumentState.4"),"Obsoleto" )
                };
            }

            // Reached for any other document column.
            return System.Array.Empty<NameValue>();
        }

        private async Task<NameValue[]> GetDSColValueOptions_PeopleCustomerDomicilioAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            if ("PaisId".Equals(dataSetColumn.ColumnName))
            {
                return await _paisRepository.GetAll().AsNoTracking().Where(x =>
                   x.TenantId == tenantId &&
                   x.IsDeleted == false
               ).OrderBy(x => x.Name).Select(x => new NameValue(x.Name, System.Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("ProvinciaId".Equals(dataSetColumn.ColumnName))
            {
                // Loads the tenant's countries once, so each province finds its country in memory
                // instead of through one query per province.
                var paisById = await _paisRepository.GetAll().AsNoTracking().Where(x =>
                   x.TenantId == tenantId &&
                   x.IsDeleted == false
               ).ToArrayAsync();

                var provincias = await _provinciaRepository.GetAll().AsNoTracking().Where(x =>
                   x.TenantId == tenantId &&
                   x.IsDeleted == false
               ).ToArrayAsync();

                var result = new List<NameValue>(provincias.Length);

                foreach (var provincia in provincias)
                {
                    // A province whose country is absent from the loaded set gets null here.
                    // pais?.Name then renders as empty, so a province named Norte would be
                    // labelled " / Norte".
                    var pais = paisById.FirstOrDefault(x => x.Id == provincia.PaisId);

                    result.Add(new NameValue($"{pais?.Name} / {provincia.Name}", Convert.ToString(provincia.Id)));
                }

                // Sorting is on the combined label, so options group by country name first; for
                // example, "Chile / Sur" comes before "Peru / Amazonas".
                return result.OrderBy(x=>x.Name).ToArray();
            }
            else if ("Principal".Equals(dataSetColumn.ColumnName) ||
                     "TripleFrontera".Equals(dataSetColumn.ColumnName)||
                     "People.Customer.Domicilio.PaisId.ParaisoFiscal".Equals(dataSetColumn.ColumnName) ||
                     "People.Customer.Domicilio.PaisId.PaisNoColaborativoGAFI".Equals(dataSetColumn.ColumnName)
                 )
            {
                // Interpolating a bool yields "False" and "True" with capitals, so filters must
                // compare against exactly those strings.
                return new[]
                {
                    new NameValue(LGlobal("Lbl.No"), $"{false}" ),
                    new NameValue(LGlobal("Lbl.Yes"), $"{true}" )
                };
            }
            else if ("Tipo".Equals(dataSetColumn.ColumnName))
            {
                // Values are the literal type names, and only the labels are localized, through L
                // rather than the lookup the other lists use.
                return new[]
                {
                    new NameValue(L("DomicilioType.Laboral"), $"Laboral" ),
                    new NameValue(L("DomicilioType.Legal"), $"Legal" ),
                    new NameValue(L("DomicilioType.Personal"), $"Personal" ),
                };
            }
            else if ("RiskLevel".Equals(dataSetColumn.ColumnName) ||
                     "People.Customer.Domicilio.PaisId.RiskLevel".Equals(dataSetColumn.ColumnName) ||
                     "People.Customer.Domicilio.ProvinciaId.RiskLevel".Equals(dataSetColumn.ColumnName)
                )
            {
                // The address's own risk level and the levels taken from its country or province
                // all share the same 0 to 5 scale.
                return new[]
                {
                    new NameValue(LGlobals("Lbl.RiskLevel.0"),"0" ),
                    new NameValue(LGlobals("Lbl.RiskLevel.1"),"1" ),
                    new NameValue(LGlobals("Lbl.RiskLevel.2"),"2" ),
                    new NameValue(LGlobals("Lbl.RiskLevel.3"),"3" ),
                    new NameValue(LGlobals("Lbl.RiskLevel.4"),"4" ),
                    new NameValue(LGlobals("Lbl.RiskLevel.5"),"5" )
                };
            }

            // Reached for any address column not listed above.
            return Array.Empty<NameValue>();
        }
    }
}
