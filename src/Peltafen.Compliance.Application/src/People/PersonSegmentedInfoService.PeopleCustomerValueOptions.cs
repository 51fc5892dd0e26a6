/*
 * Builds the list of selectable name/value options for a column of the customer data set, so that
 * each value the column can hold is paired with a display label. The method checks the column name
 * against a fixed set of names and returns the first matching source: countries, tenant-scoped
 * descriptive lookups, fixed yes/no or risk-level scales, or dynamic form options. Each option
 * keeps the label in Name and the stored value, as a string, in Value.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Parameterization.Geo;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// Returns the options for one column; any name that matches none of the checks falls
        /// through to the dynamic form lookup and then to an empty array, so the result is never
        /// null.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_PeopleCustomerAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            //****Clientes
            if ("NacionalidadId".Equals(dataSetColumn.ColumnName))
            {
                // Countries are filtered only by the deleted flag and not by tenant, unlike the
                // descriptive lookups below; the name is the label and the id, converted to a
                // string, is the value.
                return await (from x in _countryRepository.GetAll().Where(x => !x.IsDeleted).AsNoTracking()
                              orderby x.Name
                              select new NameValue(x.Name, Convert.ToString(x.Id))).ToArrayAsync();
            }
            // Each descriptive lookup below follows one pattern: rows of the given partition key
            // for the caller's tenant that are not deleted, sorted by description, with the
            // description as the label and the id as a string value.
            if ("SexoId".Equals(dataSetColumn.ColumnName))
            {
                // The partition key is "People." followed by the column name without its "Id"
                // suffix, so "SexoId" reads "People.Sexo".
                return await (from x in _descriptiveRepository.GetAll().AsNoTracking()
                              where x.PartitionKey == "People.Sexo"
                                && x.TenantId == tenantId && !x.IsDeleted
                              orderby x.Description
                              select new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("OcupacionId".Equals(dataSetColumn.ColumnName))
            {
                // Same lookup pattern, using the "People.Ocupacion" partition.
                return await (from x in _descriptiveRepository.GetAll().AsNoTracking()
                              where x.PartitionKey == "People.Ocupacion"
                                && x.TenantId == tenantId && !x.IsDeleted
                              orderby x.Description
                              select new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("CondicionLaboralId".Equals(dataSetColumn.ColumnName))
            {
                // Same lookup pattern, using the "People.CondicionLaboral" partition.
                return await (from x in _descriptiveRepository.GetAll().AsNoTracking()
                              where x.PartitionKey == "People.CondicionLaboral"
                                && x.TenantId == tenantId && !x.IsDeleted
                              orderby x.Description
                              select new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("EsPep".Equals(dataSetColumn.ColumnName) || "EsSujetoObligado".Equals(dataSetColumn.ColumnName))
            {
                // Both flag columns share the same two options; the values "False" and "True"
                // match what bool.ToString() writes, so a stored boolean compares equal to its
                // option's value.
                return new[]
                {
                    new NameValue(LGlobal("Lbl.No"), "False"),
                    new NameValue(LGlobal("Lbl.Yes"), "True"),
                };
            }

            // ****Personas Jurídicas
            if ("FormaJuridicaId".Equals(dataSetColumn.ColumnName))
            {
                // Same lookup pattern as the customer lookups above, using the
                // "People.FormaJuridica" partition.
                return await (from x in _descriptiveRepository.GetAll().AsNoTracking()
                              where x.PartitionKey == "People.FormaJuridica"
                                && x.TenantId == tenantId && !x.IsDeleted
                              orderby x.Description
                              select new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("TipoSujetoObligadoId".Equals(dataSetColumn.ColumnName))
            {
                // Same lookup pattern, using the "People.TipoSujetoObligado" partition.
                return await (from x in _descriptiveRepository.GetAll().AsNoTracking()
                              where x.PartitionKey == "People.TipoSujetoObligado"
                                && x.TenantId == tenantId && !x.IsDeleted
                              orderby x.Description
                              select new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("ActividadId".Equals(dataSetColumn.ColumnName))
            {
                // Same lookup pattern, using the "People.Actividad" partition.
                return await (from x in _descriptiveRepository.GetAll().AsNoTracking()
                              where x.PartitionKey == "People.Actividad"
                                && x.TenantId == tenantId && !x.IsDeleted
                              orderby x.Description
                              select new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("CondicionFiscalId".Equals(dataSetColumn.ColumnName))
            {
                // Same lookup pattern, using the "People.CondicionFiscal" partition.
                return await (from x in _descriptiveRepository.GetAll().AsNoTracking()
                              where x.PartitionKey == "People.CondicionFiscal"
                                && x.TenantId == tenantId && !x.IsDeleted
                              orderby x.Description
                              select new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("CanalOperacionId".Equals(dataSetColumn.ColumnName))
            {
                // Same lookup pattern, using the "People.CanalOperacion" partition.
                return await (from x in _descriptiveRepository.GetAll().AsNoTracking()
                              where x.PartitionKey == "People.CanalOperacion"
                                && x.TenantId == tenantId && !x.IsDeleted
                              orderby x.Description
                              select new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("PerfilInversorId".Equals(dataSetColumn.ColumnName))
            {
                // Same lookup pattern, using the "People.PerfilInversor" partition.
                return await (from x in _descriptiveRepository.GetAll().AsNoTracking()
                              where x.PartitionKey == "People.PerfilInversor"
                                && x.TenantId == tenantId && !x.IsDeleted
                              orderby x.Description
                              select new NameValue(x.Description, Convert.ToString(x.Id))).ToArrayAsync();
            }
            else if ("DS.People.Customer.OcupacionId.RiskLevel".Equals(dataSetColumn.ColumnName)
                  || "DS.People.Customer.ActividadId.RiskLevel".Equals(dataSetColumn.ColumnName)
                  || "DS.People.Customer.CondicionLaboralId.RiskLevel".Equals(dataSetColumn.ColumnName)
                  || "DS.People.Customer.FormaJuridicaId.RiskLevel".Equals(dataSetColumn.ColumnName)
                  || "DS.People.Customer.CondicionFiscalId.RiskLevel".Equals(dataSetColumn.ColumnName)
                  || "DS.People.Customer.CanalOperacionId.RiskLevel".Equals(dataSetColumn.ColumnName)
                  || "DS.People.Customer.PerfilInversorId.RiskLevel".Equals(dataSetColumn.ColumnName))
            {
                // All seven risk-level columns share one fixed scale of six options, "0" to "5",
                // each labelled from its own localized key, so "Lbl.RiskLevel.3" labels the value
                // "3".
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

            // Any other column is looked up among the dynamic form options of "People.Customer";
            // reaching this step requires tenantId to have a value, because .Value is read
            // directly.
            var options = DynamicFormHelpers.GetOptions(tenantId.Value, "People.Customer", dataSetColumn.ColumnName);
            // A null result means the dynamic form has no options for this column.
            if (options != null)
                return options;

            // An empty array signals that the column has no fixed option list, while still giving
            // callers a non-null result to enumerate.
            return Array.Empty<NameValue>();
        }

    }
}
