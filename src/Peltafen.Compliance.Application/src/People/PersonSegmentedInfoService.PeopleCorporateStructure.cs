/*
 * Two private members of the partial PersonSegmentedInfoService class live here, and neither calls
 * the other. ExecuteRule_PeopleCorporateStructureAsync runs a rule against the
 * People.CorporateStructure data set for one person. It obtains a repository, initializes the data
 * set, builds a rule-specific segment, counts the matching rows, and sets IsMatch from that count.
 * When the count is positive it also fetches those rows into RuleResultRecords.
 * BuildForRiskAssessment_PeopleCustomer assembles a Segment query over People.Customer joined to
 * Person, Empresa, Sucursal and several Descriptive lookups, adds dynamic-form columns, and
 * filters by entity id and tenant.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Abp.Runtime.Validation;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Dto;
using Abp.Extensions;


namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService
    {
               #region DynamicForms - CorporateStructure Detail

        /// <summary>
        /// Builds a RuleResult in three steps: column labels from the segment, a count of matching
        /// rows, and, only when that count is positive, one record per row. Any failure in counting
        /// or fetching is rethrown as a PeltafenComplianceException that wraps the original error.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_PeopleCorporateStructureAsync(int? tenantId, long personId, Rule rule)
        {
            // This name goes into both exception wrappers below, so a failure report can be traced
            // back to this method.
            var moduleName = this.GetType().FullName + ".ExecuteRule_PeopleCorporateStructureAsync" ;
            
            // The result copies the rule's info-service and data-set names, so a caller combining
            // results from several rules can tell which data set each one came from.
            var result = new RuleResult
            {
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName
            };

            // These three calls must run in this order, because the repository feeds the data-set
            // initialization and that data set feeds the segment builder.
            var repository = await GetRepositoryAsync(tenantId, "People.CorporateStructure", true);
            var ds = InitializeDS_PeopleCorporateStructure(repository);
            var seg = await BuildForRule_PeopleCorporateStructureAsync(ds, tenantId, personId, rule);
            // Id is left out of the visible columns and is used only as each record's key below.
            // The same filtered list drives both the labels and the record values, so label i
            // always describes value i of every record.
            var columns = seg.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)).ToList();

            //Column label found and ordered
            foreach (var column in columns)
            {
                // Labels are added in segment column order; reordering them here without also
                // reordering the values below would pair labels with the wrong values.
                result.ColumnLabels.Add(column.Name);
            }
            
            //Get count of all records that meet the filter criteria
            try
            {
                // The count drives both IsMatch and the decision to fetch rows. A failure here is
                // reported with the localized count-failure text plus the data set's display name,
                // and the inner exception is kept.
                result.Count = SegmentService.CountSegmentedData(tenantId, seg, true);
            }
            catch(Exception ex)
            {
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("CorporateStructure.DS"), moduleName, ex);
            }

            //Match is determined by comparation operator and value of count result
            result.IsMatch = ComputeIsMatch(rule,result.Count);

            // With a count of zero, no rows are fetched, Records stays empty and ColumnLabels is
            // still filled. IsMatch has already been set above, so it does not depend on this
            // branch.
            if (result.Count > 0 )
            {
                try
                {
                     //Get all records that meet the filter criteria
                    var resultData = SegmentService.GetSegmentedData(tenantId, seg, true).ToList();

                    //Build result records
                    foreach (var item in resultData)
                    {
                        // The row's Id becomes the record key even though Id is not among the
                        // displayed columns. Convert.ToString turns a null Id into an empty string
                        // rather than throwing.
                        var record = new RuleResultRecord(Convert.ToString(item["Id"]));

                        foreach(var column in columns)
                        {
                            // Each row is read by the same column Name used for its label, so a
                            // name missing from the fetched row fails here and is reported through
                            // the catch below.
                            record.Columns.Add(ConvertToString(item[column.Name]));
                        }

                        result.Records.Add(record);
                    }
                }
                catch(Exception ex)
                {
                    // This catch covers both the fetch and the record building, so an error in
                    // either is reported as a GetSegmentedData failure for this data set.
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("CorporateStructure.DS"), moduleName, ex);
                }
             }

            // For a zero count, the result holds labels, a count of 0 and IsMatch, but no records.
            return result;
        }
        

        /// <summary>
        /// Builds, without running it, a single-customer query for risk assessment. It returns the
        /// customer's own fields, the Person name and identification, a description and risk level
        /// for each descriptive attribute, and the dynamic-form fields configured for
        /// People.Customer.
        /// </summary>
        private Segment BuildForRiskAssessment_PeopleCustomer(int? tenantId, object entityId)
        {
            //Create Dynamic Form info associated with DS (if available)
            var dynFormConfig = GetDynamicFormConfig(tenantId, "People.Customer");

            // Each lookup gets its own DatabaseObject, and the relations below join each one
            // separately. That lets the shared Descriptive table appear once per attribute, told
            // apart by the third argument.
            var fromDbObj_Customer = new DatabaseObject("People", "Customer", null);
            var fromDbObj_Person = new DatabaseObject("People", "Person", null);          
            // Empresa and Sucursal contribute no selected columns. They only appear in inner joins
            // below, which limits results to customers whose Person rows reference an existing
            // company and branch.
            var fromDbObj_Empresa = new DatabaseObject("Commons", "Empresa", null);
            var fromDbObj_Sucursal = new DatabaseObject("Commons", "Sucursal", null);
            // Sexo is joined, but only SexoId is selected, so this lookup affects which rows are
            // returned and adds no output.
            var fromDbObj_Sexo = new DatabaseObject("Commons", "Descriptive", "Sexo");
            var fromDbObj_Ocupacion = new DatabaseObject("Commons", "Descriptive", "Ocupacion");
            var fromDbObj_Actividad = new DatabaseObject("Commons", "Descriptive", "Actividad");
            var fromDbObj_CondicionFiscal = new DatabaseObject("Commons", "Descriptive", "CondicionFiscal");
            var fromDbObj_CondicionLaboral = new DatabaseObject("Commons", "Descriptive", "CondicionLaboral");
            var fromDbObj_FormaJuridica = new DatabaseObject("Commons", "Descriptive", "FormaJuridca");
            var fromDbObj_CanalOperacion = new DatabaseObject("Commons", "Descriptive", "CanalOperacion");
            var fromDbObj_PerfilInversor = new DatabaseObject("Commons", "Descriptive", "PerfilInversor");
            
            // The segment's base table is Customer, which the statement's from object supplies;
            // Person and the lookups are pulled in only through the relations added below.
            var segment = new Segment
            {
                Name = "GetSegmentedData_PeopleCustomer",
                Statement = new SelectStatement(fromDbObj_Customer),
            };

            // Id is selected first so the row can be tied back to the customer that entityId
            // names.
            segment.Statement.Columns.Add(new Column("Id"));
            // In the three-argument form, the first argument is the result name, the second is the
            // source column, and the third is the table it comes from. The relations below use the
            // same form with a null first argument.
            segment.Statement.Columns.Add(new Column("Person.Name", "Name", fromDbObj_Person));
            segment.Statement.Columns.Add(new Column("Person.Identification", "Identification", fromDbObj_Person));
            segment.Statement.Columns.Add(new Column("ApellidoMaterno"));
            segment.Statement.Columns.Add(new Column("ApellidoPaterno"));
            segment.Statement.Columns.Add(new Column("PrimerNombre"));
            segment.Statement.Columns.Add(new Column("SegundoNombre"));
            segment.Statement.Columns.Add(new Column("FechaNacimiento"));
            segment.Statement.Columns.Add(new Column("LugarNacimiento"));
            segment.Statement.Columns.Add(new Column("SexoId"));
            segment.Statement.Columns.Add(new Column("EsPep"));
            segment.Statement.Columns.Add(new Column("OcupacionId"));
            // Every descriptive attribute adds three columns from its lookup: the Description
            // under a Customer-prefixed name, the RiskLevel, and the Description again under a
            // ".Info" name.
            segment.Statement.Columns.Add(new Column("Customer.OcupacionId.Description", "Description", fromDbObj_Ocupacion));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.OcupacionId.RiskLevel", "RiskLevel", fromDbObj_Ocupacion));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.OcupacionId.RiskLevel.Info", "Description", fromDbObj_Ocupacion));
            segment.Statement.Columns.Add(new Column("CondicionLaboralId"));
            segment.Statement.Columns.Add(new Column("Customer.CondicionLaboralId.Description", "Description", fromDbObj_CondicionLaboral));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.CondicionLaboralId.RiskLevel", "RiskLevel", fromDbObj_CondicionLaboral));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.CondicionLaboralId.RiskLevel.Info", "Description", fromDbObj_CondicionLaboral));
            segment.Statement.Columns.Add(new Column("FechaConstitucionSociedad"));
            segment.Statement.Columns.Add(new Column("FechaInscripcion"));
            segment.Statement.Columns.Add(new Column("NumeroInscripcion"));
            segment.Statement.Columns.Add(new Column("Person.EmpresaTransId", "EmpresaTransId", fromDbObj_Person));
            segment.Statement.Columns.Add(new Column("Person.SucursalTransId", "SucursalTransId", fromDbObj_Person));
            segment.Statement.Columns.Add(new Column("Email1"));
            segment.Statement.Columns.Add(new Column("Email2"));
            segment.Statement.Columns.Add(new Column("Phone1"));
            segment.Statement.Columns.Add(new Column("Phone2"));
            segment.Statement.Columns.Add(new Column("EsSujetoObligado"));
            segment.Statement.Columns.Add(new Column("ActividadId"));
            segment.Statement.Columns.Add(new Column("Customer.ActividadId.Description", "Description", fromDbObj_Actividad));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.ActividadId.RiskLevel", "RiskLevel", fromDbObj_Actividad));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.ActividadId.RiskLevel.Info", "Description", fromDbObj_Actividad));
            segment.Statement.Columns.Add(new Column("CondicionFiscalId"));
            segment.Statement.Columns.Add(new Column("Customer.CondicionFiscalId.Description", "Description", fromDbObj_CondicionFiscal));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.CondicionFiscalId.RiskLevel", "RiskLevel", fromDbObj_CondicionFiscal));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.CondicionFiscalId.RiskLevel.Info", "Description", fromDbObj_CondicionFiscal));
            segment.Statement.Columns.Add(new Column("FormaJuridicaId"));
            segment.Statement.Columns.Add(new Column("Customer.FormaJuridicaId.Description", "Description", fromDbObj_FormaJuridica));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.FormaJuridicaId.RiskLevel", "RiskLevel", fromDbObj_FormaJuridica));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.FormaJuridicaId.RiskLevel.Info", "Description", fromDbObj_FormaJuridica));
            segment.Statement.Columns.Add(new Column("FechaIngreso"));
            segment.Statement.Columns.Add(new Column("CanalOperacionId"));
            segment.Statement.Columns.Add(new Column("Customer.CanalOperacionId.Description", "Description", fromDbObj_CanalOperacion));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.CanalOperacionId.RiskLevel", "RiskLevel", fromDbObj_CanalOperacion));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.CanalOperacionId.RiskLevel.Info", "Description", fromDbObj_CanalOperacion));
            segment.Statement.Columns.Add(new Column("PerfilInversorId"));
            segment.Statement.Columns.Add(new Column("Customer.PerfilInversorId.Description", "Description", fromDbObj_PerfilInversor));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.PerfilInversorId.RiskLevel", "RiskLevel", fromDbObj_PerfilInversor));
            segment.Statement.Columns.Add(new Column("DS.People.Customer.PerfilInversorId.RiskLevel.Info", "Description", fromDbObj_PerfilInversor));
            segment.Statement.Columns.Add(new Column("PerfilTransaccional"));
            segment.Statement.Columns.Add(new Column("PerfilDocumental"));
            segment.Statement.Columns.Add(new Column("RiskAssessmentIgr"));
            segment.Statement.Columns.Add(new Column("RiskAssessmentPonderacionTotal"));
            segment.Statement.Columns.Add(new Column("VencimientoKYC"));

            // Controls from the People.Customer dynamic-form configuration fetched at the top
            // become extra columns, read from Customer's SerializedDynFormData field. They are
            // appended after all the fixed columns.
            DynamicFormHelpers.AddControlsAsColumns(dynFormConfig, fromDbObj_Customer, segment , "SerializedDynFormData", FieldsAsInformacionAdicional: false);

            //define relationship between db tables
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_Person, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_Person), ComparisonOperator.Equals, new Column(null, "PersonId", fromDbObj_Customer)) }));
            // Every relation is an inner join, so a customer whose SexoId, or any other looked-up
            // id, has no matching lookup row yields no row at all.
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_Sexo, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_Sexo), ComparisonOperator.Equals, new Column(null, "SexoId", fromDbObj_Customer)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_Ocupacion, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_Ocupacion), ComparisonOperator.Equals, new Column(null, "OcupacionId", fromDbObj_Customer)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_CondicionLaboral, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_CondicionLaboral), ComparisonOperator.Equals, new Column(null, "CondicionLaboralId", fromDbObj_Customer)) }));
            // This join and the Sucursal one match on columns of Person rather than Customer, so
            // they depend on the Person relation added earlier in the list.
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_Empresa, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_Empresa), ComparisonOperator.Equals, new Column(null, "EmpresaTransId", fromDbObj_Person)) }));

            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_Sucursal, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_Sucursal), ComparisonOperator.Equals, new Column(null, "SucursalTransId", fromDbObj_Person)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_Actividad, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_Actividad), ComparisonOperator.Equals, new Column(null, "ActividadId", fromDbObj_Customer)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_CondicionFiscal, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_CondicionFiscal), ComparisonOperator.Equals, new Column(null, "CondicionFiscalId", fromDbObj_Customer)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_FormaJuridica, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_FormaJuridica), ComparisonOperator.Equals, new Column(null, "FormaJuridicaId", fromDbObj_Customer)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_CanalOperacion, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_CanalOperacion), ComparisonOperator.Equals, new Column(null, "CanalOperacionId", fromDbObj_Customer)) }));
            segment.Statement.Relations.Add(new Relation(RelationType.Inner, fromDbObj_PerfilInversor, new Predicate[] { new ColumnPredicate(new Column(null, "Id", fromDbObj_PerfilInversor), ComparisonOperator.Equals, new Column(null, "PerfilInversorId", fromDbObj_Customer)) }));

            //filter on Customer Id, if entityId is NULL the query returns nothing (no records)
            segment.Statement.WhereConditions.Add(new SearchCondition(new Predicate[] { new ValuePredicate(new PredicateColumn("Id", DataType.Unknown, fromDbObj_Customer, "Customer_Id"), ComparisonOperator.Equals, entityId, allowNull:true) }));

            //add tenant filter
            segment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.And, new Predicate[] { new ValuePredicate(new PredicateColumn("TenantId", DataType.Int32, fromDbObj_Customer, "Customer_TenantId"), ComparisonOperator.Equals, tenantId, allowNull:true) }));

            // The returned segment carries two filters, customer Id equal to entityId and, joined
            // with And, TenantId equal to tenantId. Matching therefore returns at most the rows
            // for that one customer within that tenant.
            return segment;
        }

        #endregion DynamicForms - CorporateStructure Detail
    }
}
