/*
 * Describes the people-related tables as DataSets and reads pick-list values for their columns.
 * Most InitializeDS_ methods start from a repository's columns via CreateDataSet, which flags the
 * named columns as having value options. They then append synthetic columns with
 * AddRiskLevelColumn and AddDomicilioCountryColumns. Customer and supplier also get the tenant's
 * dynamic form controls, appended last. GetObjectsAsync builds a one-column SELECT filtered by
 * TenantId and runs it synchronously through SegmentService.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// The data sets this service offers (InitializeDataSetsAsync lists them, the rule builders and
    /// the pick-list methods read their columns): each takes the columns of its repository, and
    /// adds the derived columns its rule builder handles by name (the risk levels of the looked-up
    /// values and the like). Columns with a pick list are marked HasValueOptions.
    /// </summary>
    public partial class PersonSegmentedInfoService
    {
        /// <summary>
        /// tenantId is only used to look up the dynamic form configuration.
        /// </summary>
        private DataSet InitializeDS_PeopleCustomer(int tenantId, Repository customer)
        {
            // The names must match repository column names exactly. A listed name the repository
            // lacks is simply ignored, because CreateDataSet only walks existing columns.
            var dataSet = CreateDataSet("People.Customer", L("DS.People.Customer"), customer,
                "NacionalidadId", "SexoId", "OcupacionId", "CondicionLaboralId", "EsPep", "EsSujetoObligado", "FormaJuridicaId",
                "TipoSujetoObligadoId", "ActividadId", "CondicionFiscalId", "CanalOperacionId", "PerfilInversorId");

            // Seven lookups give seven columns, such as
            // "DS.People.Customer.OcupacionId.RiskLevel". The same string is both the column name
            // and its display key.
            foreach (var lookup in new[] { "OcupacionId", "ActividadId", "CondicionLaboralId", "FormaJuridicaId", "CondicionFiscalId", "CanalOperacionId", "PerfilInversorId" })
            {
                AddRiskLevelColumn(dataSet, $"DS.People.Customer.{lookup}.RiskLevel");
            }

            // Dynamic form columns come after the risk-level columns, so they sit at the end of
            // Columns.
            AddDynamicFormColumns(tenantId, "People.Customer", dataSet);
            return dataSet;
        }

        private DataSet InitializeDS_PeopleCustomerActividad()
        {
            // Its columns are fixed here instead of read from a repository, and both offer value
            // options.
            var dataSet = new DataSet
            {
                Name = "People.Customer.Actividad",
                DisplayName = L("DS.People.Customer.Actividad"),
                ServiceName = ServiceName,
                Columns = new DataSetColumnCollection
                {
                    new DataSetColumn("ActividadId", L("PersonActividad.Lbl.ActividadId")) { DataType = DataType.BigInt, HasValueOptions = true },
                    new DataSetColumn("Principal", L("PersonActividad.Lbl.Principal")) { DataType = DataType.Boolean, HasValueOptions = true }
                }
            };

            // Unlike the other data sets, this risk-level name carries no data-set prefix.
            AddRiskLevelColumn(dataSet, "ActividadId.RiskLevel");
            return dataSet;
        }

        private DataSet InitializeDS_PeopleCustomerDocument(Repository customerDocument)
        {
            var dataSet = CreateDataSet("People.Customer.Document", L("DS.People.Customer.Document"), customerDocument, "DocumentTypeId", "Estado");
            // Adds a single derived column for the document type's risk level.
            AddRiskLevelColumn(dataSet, "People.Customer.Document.DocumentTypeId.RiskLevel");
            return dataSet;
        }

        private DataSet InitializeDS_PeopleCustomerDomicilio(Repository customer, Repository domicilio)
        {
            // RiskLevel here is a real repository column with options, distinct from the synthetic
            // PaisId and ProvinciaId risk levels added next.
            var dataSet = CreateDataSet("People.Customer.Domicilio", L("DS.People.Customer.Domicilio"), domicilio,
                "PaisId", "ProvinciaId", "Principal", "TripleFrontera", "Tipo", "RiskLevel");
            AddDomicilioCountryColumns(dataSet, "People.Customer.Domicilio");
            return dataSet;
        }

        private DataSet InitializeDS_PeopleDomicilio(Repository domicilio)
        {
            // The same option columns as the customer address, plus Piso and Departamento.
            var dataSet = CreateDataSet("People.Domicilio", L("DS.People.Domicilio"), domicilio,
                "PaisId", "ProvinciaId", "Principal", "TripleFrontera", "Tipo", "RiskLevel", "Piso", "Departamento");
            AddDomicilioCountryColumns(dataSet, "People.Domicilio");
            return dataSet;
        }

        private DataSet InitializeDS_PeopleCorporateStructure(Repository corporateStructure)
        {
            // Both the display key and the risk-level name use the "CorporateStructure.DS" prefix
            // rather than the data-set name.
            var dataSet = CreateDataSet("People.CorporateStructure", L("CorporateStructure.DS"), corporateStructure, "TipoNominaId");
            AddRiskLevelColumn(dataSet, "CorporateStructure.DS.TipoNominaId.RiskLevel");
            return dataSet;
        }

        private DataSet InitializeDS_PeopleSupplier(int tenantId, Repository supplier)
        {
            var dataSet = CreateDataSet("People.Supplier", L("DS.People.Supplier"), supplier,
                "EsPep", "EsSujetoObligado", "FormaJuridicaId", "ActividadId", "CondicionFiscalId", "TipoSujetoObligadoId");

            // Four lookups give four risk-level columns with the "DS.People.Supplier." prefix.
            foreach (var lookup in new[] { "FormaJuridicaId", "ActividadId", "CondicionFiscalId", "TipoSujetoObligadoId" })
            {
                AddRiskLevelColumn(dataSet, $"DS.People.Supplier.{lookup}.RiskLevel");
            }

            AddDynamicFormColumns(tenantId, "People.Supplier", dataSet);
            return dataSet;
        }

        /// <summary>
        /// The distinct values stored in one column of a table (e.g. "People.Domicilio") for the
        /// tenant.
        /// </summary>
        private Task<List<object>> GetObjectsAsync(int? tenantId, string table, string columnName, DataType dataType)
        {
            // table must contain a dot: "People.Domicilio" gives schema People and object
            // Domicilio. Without a dot, parts[1] throws, and any part past the second is dropped.
            var parts = table.Split('.');
            var databaseObject = new DatabaseObject(parts[0], parts[1]);
            var segment = new Segment
            {
                Name = table,
                Statement = new SelectStatement(databaseObject)
            };
            // The alias equals the column name, so each result row can be indexed by columnName
            // below.
            segment.Statement.Columns.Add(new Column(columnName, columnName, databaseObject, dataType));
            segment.Statement.WhereConditions.Add(new SearchCondition(new Predicate[]
            {
                new ValuePredicate(new PredicateColumn("TenantId", DataType.Integer, databaseObject, "TenantId"), ComparisonOperator.Equal, tenantId)
            }));

            // The query runs synchronously, so the returned Task is already complete. Distinct
            // compares the boxed values with Equals, so two rows holding 5L give one entry.
            var values = SegmentService.GetSegmentedData(tenantId, segment, true)
                .Select(x => x[columnName])
                .Where(x => x != null)
                .Distinct()
                .ToList();
            return Task.FromResult(values);
        }

        private DataSet CreateDataSet(string name, string displayName, Repository repository, params string[] columnsWithOptions)
        {
            var columns = new DataSetColumnCollection();
            // Column order and types come from the repository. The params list only sets
            // HasValueOptions, matched with a case-sensitive ordinal Contains.
            foreach (var repositoryColumn in repository.Columns)
            {
                columns.Add(new DataSetColumn(repositoryColumn)
                {
                    HasValueOptions = columnsWithOptions.Contains(repositoryColumn.ColumnName)
                });
            }

            return new DataSet
            {
                Name = name,
                DisplayName = displayName,
                ServiceName = ServiceName,
                Columns = columns
            };
        }

        private void AddRiskLevelColumn(DataSet dataSet, string columnName)
        {
            // The name doubles as the localization key. Every risk-level column is an Integer with
            // value options.
            dataSet.Columns.Add(new DataSetColumn(columnName, L(columnName)) { DataType = DataType.Integer, HasValueOptions = true });
        }

        private void AddDomicilioCountryColumns(DataSet dataSet, string prefix)
        {
            // For the prefix "People.Domicilio" this adds four columns: the PaisId and ProvinciaId
            // risk levels, and the PaisId.ParaisoFiscal and PaisId.PaisNoColaborativoGAFI
            // booleans.
            AddRiskLevelColumn(dataSet, $"{prefix}.PaisId.RiskLevel");
            AddRiskLevelColumn(dataSet, $"{prefix}.ProvinciaId.RiskLevel");
            dataSet.Columns.Add(new DataSetColumn($"{prefix}.PaisId.ParaisoFiscal", L($"{prefix}.PaisId.ParaisoFiscal")) { DataType = DataType.Boolean, HasValueOptions = true });
            dataSet.Columns.Add(new DataSetColumn($"{prefix}.PaisId.PaisNoColaborativoGAFI", L($"{prefix}.PaisId.PaisNoColaborativoGAFI")) { DataType = DataType.Boolean, HasValueOptions = true });
        }

        private void AddDynamicFormColumns(int tenantId, string entityName, DataSet dataSet)
        {
            var configuration = GetDynamicFormConfig(tenantId, entityName);
            // When the entity has no form configuration, no columns are added.
            if (configuration != null)
            {
                DynamicFormHelpers.AddControlsAsColumns(configuration, dataSet);
            }
        }
    }
}
