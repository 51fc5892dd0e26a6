/*
 * Builds and runs queries over two kinds of operation records, Alyc and Banking, for rule
 * evaluation and for risk assessment. In the rule path, ExecuteRule_* fetches the operation and
 * customer-output repositories and builds a data set from them. It gets a segment from that data
 * set and the rule, counts matching rows through SegmentService, decides IsMatch from the count,
 * and copies each row into a RuleResult. In the risk-assessment path,
 * BuildForRiskAssessmentGetSegmentedData_AlycOperacion builds a fixed select for one entity, which
 * is then either fetched or counted. The remaining Alyc and Banking members build rule segments
 * from period codes or delegate option lookups to shared helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        #region AlycOperacion

        /// <summary>
        /// Builds a fixed select over the Alyc operation table for one supplier or customer. It
        /// adds a description and a risk level for each coded field (operation type, product, fund
        /// origin, payment method, country, SWIFT code), plus the entity's RiskAssessmentIgr. Rows
        /// are limited to the tenant and to the optional operation-date range and ordered by
        /// FechaOperacion. It is static and reads no instance state, so both risk-assessment
        /// methods call it to get the same statement.
        /// </summary>
        private static Segment BuildForRiskAssessmentGetSegmentedData_AlycOperacion(int? tenantId, string entityIdKind, object entityId, DateTime? fr, DateTime? to)
        {
            var domain = new DatabaseObject("Sos", "AlycOperacion");
            var eDomain = new DatabaseObject("Commons", "Empresa");
            var sDomain = new DatabaseObject("Commons", "Sucursal");
            var otpDomain = new DatabaseObject("Commons", "Descriptive", "TipoOperacion");
            var pDomain = new DatabaseObject("Commons", "Descriptive", "Producto");
            var ofDomain = new DatabaseObject("Commons", "Descriptive", "OrigenFondos");
            var mpDomain = new DatabaseObject("Commons", "Descriptive", "ModalidadPago");
            var pDomain2 = new DatabaseObject("Commons", "Pais", "Pais");
            var ptDomain = new DatabaseObject("Commons", "Pais", "PaisTransaccion");
            // The match is exact and case-sensitive, so only "SupplierId" joins the Supplier
            // table. Any other kind, including null, joins Customer.
            var entityDomain = ("SupplierId".Equals(entityIdKind)) ? new DatabaseObject("People", "Supplier") : new DatabaseObject("People", "Customer");
            var seg = new Segment
            {
                Name = "GetSegmentedData_AlycOperacion",
                Statement = new SelectStatement(domain)
            };
            // Only when both dates are missing is the result cut to one row. With ascending order
            // on FechaOperacion, that row is the earliest operation. If just one date is given,
            // neither this branch nor the range filter below applies, so every operation of the
            // entity is returned.
            if (fr == null && to == null)
            {
                seg.Statement.Modifiers.Add(new TopModifier(1));
            }
            seg.Statement.Columns.Add(new Column("Id"));
            seg.Statement.Columns.Add(new Column("OperacionNro"));
            seg.Statement.Columns.Add(new Column("OperacionTipoId"));
            // The dotted first argument is the key the value appears under in each row. The second
            // names the field read from the joined lookup, here the type's Description.
            seg.Statement.Columns.Add(new Column("OperacionTipoId.Description", "Description", otpDomain, DataType.String));
            // Each lookup gives three outputs: the description, its RiskLevel and a second copy of
            // the description under a ".RiskLevel.Info" key.
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.OperacionTipoId.RiskLevel", "RiskLevel", otpDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.OperacionTipoId.RiskLevel.Info", "Description", otpDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("FechaOperacion"));
            seg.Statement.Columns.Add(new Column("FechaInformacion"));
            seg.Statement.Columns.Add(new Column("FechaConcertacion"));
            seg.Statement.Columns.Add(new Column("FechaLiquidacion"));
            seg.Statement.Columns.Add(new Column("ProductoId"));
            seg.Statement.Columns.Add(new Column("ProductoId.Description", "Description", pDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.ProductoId.RiskLevel", "RiskLevel", pDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.ProductoId.RiskLevel.Info", "Description", pDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("OrigenFondosId"));
            seg.Statement.Columns.Add(new Column("OrigenFondosId.Description", "Description", ofDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.OrigenFondosId.RiskLevel", "RiskLevel", ofDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.OrigenFondosId.RiskLevel.Info", "Description", ofDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("ModalidadPagoId"));
            seg.Statement.Columns.Add(new Column("ModalidadPagoId.Description", "Description", mpDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.ModalidadPagoId.RiskLevel", "RiskLevel", mpDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.ModalidadPagoId.RiskLevel.Info", "Description", mpDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("MonedaOperacionId"));
            seg.Statement.Columns.Add(new Column("MontoMonedaOperacion"));
            seg.Statement.Columns.Add(new Column("MontoMonedaLocal"));
            seg.Statement.Columns.Add(new Column("Coeficiente"));
            seg.Statement.Columns.Add(new Column("EmpresaTransaccionId"));
            seg.Statement.Columns.Add(new Column("SucursalTransaccionId"));
            seg.Statement.Columns.Add(new Column("PaisTransaccionId"));
            // Country lookups read Name instead of Description, for both the displayed text and
            // the ".Info" key.
            seg.Statement.Columns.Add(new Column("PaisTransaccionId.Description", "Name", ptDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.PaisTransaccionId.RiskLevel", "RiskLevel", ptDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.PaisTransaccionId.RiskLevel.Info", "Name", ptDomain, DataType.String));
            seg.Statement.Columns.Add(new Column("CodigoSwift"));
            // The SWIFT risk level comes from the country table, matched on its Swift field by the
            // join added below, not from the transaction-country join.
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.CodigoSwift.RiskLevel", "RiskLevel", pDomain2, DataType.String));
            seg.Statement.Columns.Add(new Column("Sos.Alyc.Operacion.CodigoSwift.RiskLevel.Info", "Name", pDomain2, DataType.String));
            seg.Statement.Columns.Add(new Column("BancoCorresponsal"));
            seg.Statement.Columns.Add(new Column("BancoGirado"));
            seg.Statement.Columns.Add(new Column("Cotizacion"));
            seg.Statement.Columns.Add(new Column("BeneficiarioIdentification"));
            // Unnamed column that reads RiskAssessmentIgr from whichever entity table was chosen
            // above, Supplier or Customer.
            seg.Statement.Columns.Add(new Column(null, "RiskAssessmentIgr", entityDomain, DataType.String));

            // Lookups are left joins, so an operation whose code has no lookup row is still
            // returned, with null description and risk columns.
            seg.Statement.Relations.Add(new Relation(RelationType.LeftJoin, otpDomain, new Predicate[]
            {
                new ColumnPredicate(new Column(null, "Id", otpDomain, DataType.String), ComparisonOperator.Equal, new Column(null, "OperacionTipoId", domain, DataType.String))
            }));
            seg.Statement.Relations.Add(new Relation(RelationType.LeftJoin, pDomain, new Predicate[]
            {
                new ColumnPredicate(new Column(null, "Id", pDomain, DataType.String), ComparisonOperator.Equal, new Column(null, "ProductoId", domain, DataType.String))
            }));
            seg.Statement.Relations.Add(new Relation(RelationType.LeftJoin, ofDomain, new Predicate[]
            {
                new ColumnPredicate(new Column(null, "Id", ofDomain, DataType.String), ComparisonOperator.Equal, new Column(null, "OrigenFondosId", domain, DataType.String))
            }));
            seg.Statement.Relations.Add(new Relation(RelationType.LeftJoin, mpDomain, new Predicate[]
            {
                new ColumnPredicate(new Column(null, "Id", mpDomain, DataType.String), ComparisonOperator.Equal, new Column(null, "ModalidadPagoId", domain, DataType.String))
            }));
            seg.Statement.Relations.Add(new Relation(RelationType.LeftJoin, eDomain, new Predicate[]
            {
                new ColumnPredicate(new Column(null, "Id", eDomain, DataType.String), ComparisonOperator.Equal, new Column(null, "EmpresaTransaccionId", domain, DataType.String))
            }));
            seg.Statement.Relations.Add(new Relation(RelationType.LeftJoin, sDomain, new Predicate[]
            {
                new ColumnPredicate(new Column(null, "Id", sDomain, DataType.String), ComparisonOperator.Equal, new Column(null, "SucursalTransaccionId", domain, DataType.String))
            }));
            seg.Statement.Relations.Add(new Relation(RelationType.LeftJoin, ptDomain, new Predicate[]
            {
                new ColumnPredicate(new Column(null, "Id", ptDomain, DataType.String), ComparisonOperator.Equal, new Column(null, "PaisTransaccionId", domain, DataType.String))
            }));
            // The country-by-SWIFT join also requires the country row's TenantId to equal
            // tenantId, passed as parameter Pais_TenantId. Without this, a SWIFT code shared
            // across tenants could match several rows and repeat the operation.
            seg.Statement.Relations.Add(new Relation(RelationType.LeftJoin, pDomain2, new Predicate[]
            {
                new ColumnPredicate(new Column(null, "Swift", pDomain2, DataType.String), ComparisonOperator.Equal, new Column(null, "CodigoSwift", domain, DataType.String)),
                new ValuePredicate(RelationalOperator.And,new PredicateColumn("TenantId", DataType.Integer, pDomain2, "Pais_TenantId"), ComparisonOperator.Equal, tenantId)
            }));
            // An inner join on PersonId is what ties operations to the entity. Operations with no
            // matching Supplier or Customer row are dropped, and the WHERE clause below can then
            // filter by the entity's Id.
            seg.Statement.Relations.Add(new Relation(RelationType.InnerJoin, entityDomain, new Predicate[]
            {
                new ColumnPredicate(new Column(null, "PersonId", entityDomain, DataType.String), ComparisonOperator.Equal, new Column(null, "PersonId", domain, DataType.String))
            }));
            // The caller's entityId is compared with the entity table's Id as an AnsiString
            // parameter named EntityRepo_Id.
            seg.Statement.WhereConditions.Add(new SearchCondition(new Predicate[]
            {
                new ValuePredicate(new PredicateColumn("Id", DataType.AnsiString, entityDomain, "EntityRepo_Id"), ComparisonOperator.Equal, entityId)
            }));
            // Both bounds are inclusive. For example, fr 2023-01-01 and to 2023-01-31 keep
            // operations dated on either end.
            if (fr != null && to != null)
            {
                seg.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.And, new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("FechaOperacion", DataType.DateTime, domain, "Operacion_FechaOperacion_Fr"), ComparisonOperator.GreaterThanEqual, fr),
                    new ValuePredicate(RelationalOperator.And, new PredicateColumn("FechaOperacion", DataType.DateTime, domain, "Operacion_FechaOperacion_To"), ComparisonOperator.LessThanEqual, to)
                }));
            }
            // The tenant is checked on the entity table. Operation and lookup rows are tied to it
            // only through the joins above.
            seg.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.And, new Predicate[]
            {
                new ValuePredicate(new PredicateColumn("TenantId", DataType.Integer, entityDomain, "EntityRepo_TenantId"), ComparisonOperator.Equal, tenantId)
            }));
            // This ascending order is also what makes the TOP 1 case above return the earliest
            // operation.
            seg.Statement.OrderColumns.Add(new OrderColumn("FechaOperacion", direction: SortDirection.Ascending));

            return seg;
        }

        /// <summary>
        /// Builds the rule segment for Alyc operations. BuildForRuleAddColumns turns the data set
        /// and rule into a statement and a text of entity conditions. This method then adds a
        /// person filter and, when the rule's period code resolves to both dates, a FechaOperacion
        /// range on the base table. The segment keeps the same name as the risk-assessment segment.
        /// </summary>
        private async Task<Segment> BuildForRule_AlycOperacionAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            // d is the operation table that the date range and PersonId filter refer to. domain,
            // cDomain and the other objects are handed to BuildForRuleAddColumns unchanged.
            var d = new DatabaseObject(Peltafen.Compliance.SosModule.DataModels.Database.Sos, "AlycOperacion");
            var domain = new DatabaseObject(Peltafen.Compliance.SosModule.DataModels.Database.Sos, "AlycOperacionSpo");
            var cDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.People, Peltafen.Compliance.Data.DataModels.People.Customer.ClassName);
            var drDomain = new DatabaseObject(Peltafen.Compliance.SosModule.DataModels.Database.Sos, "AlycOperacion.OperacionTipo.RiskLevel");
            var pDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.Producto.ClassName);
            var prDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.Producto.ClassName + ".RiskLevel");
            var pcDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.People, Peltafen.Compliance.Data.DataModels.People.Customer.ClassName + ".Product");
            var ofDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.OrigenFondos.ClassName);
            var ofrDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.OrigenFondos.ClassName + ".RiskLevel");
            var ofcDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.People, Peltafen.Compliance.Data.DataModels.People.Customer.ClassName + ".OriginFunds");
            var mpDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.ModalidadPago.ClassName);
            var mprDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.ModalidadPago.ClassName + ".RiskLevel");
            var mpcDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.People, Peltafen.Compliance.Data.DataModels.People.Customer.ClassName + ".PaymentMethod");
            // Both results come back through out parameters. statement is changed in place below,
            // and whereEntityConditions is raw condition text.
            this.BuildForRuleAddColumns(dataSet, tenantId, d, domain, cDomain, drDomain, pDomain, prDomain, pcDomain, ofDomain, ofrDomain, ofcDomain, mpDomain, mprDomain, mpcDomain, rule, out SelectStatement statement, out string whereEntityConditions);
            // The @PersonId placeholder in this raw text is given its value when the condition is
            // added together with personId at the end.
            var conditions = $"{whereEntityConditions} AND [Sos].[AlycOperacion].PersonId = @PersonId";
            // get the dates related to the Fr and To Period Codes
            var (To, Fr) = PeriodHelper.GetPeriodoToFr(rule.RuleRiskPeriod.PeriodoCode);
            // we have to add dates conditions
            if (To != null && Fr != null)
            {
                // Deconstruction puts the period end in To and the start in Fr. The range is
                // inclusive at both ends. If the period code yields either date as null, no date
                // bound is added and every period is searched.
                statement.WhereConditions.Add(new SearchCondition(RelationalOperator.And, new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("FechaOperacion", DataType.DateTime, d, "Operacion_FechaOperacion_Fr"), ComparisonOperator.GreaterThanEqual, Fr),
                    new ValuePredicate(RelationalOperator.And, new PredicateColumn("FechaOperacion", DataType.DateTime, d, "Operacion_FechaOperacion_To"), ComparisonOperator.LessThanEqual, To)
                }));
            }
            // The caller reads this segment's Statement.Columns for labels and for values, so the
            // statement built above decides the shape of the RuleResult.
            var seg = new Segment
            {
                Name = "GetSegmentedData_AlycOperacion",
                Statement = statement
            };
            // finally, include the remaining conditions
            seg.Statement.WhereConditions.Add(new SearchCondition(personId, conditions));

            // Nothing in this method awaits, so the returned task is already complete.
            return seg;
        }

        /// <summary>
        /// Evaluates one rule against a person's Alyc operations and returns the count, the match
        /// flag and the rows to display. Count and fetch failures are each wrapped in a
        /// PeltafenComplianceException. The message is localized, and src names this method.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_AlycOperationAsync(int? tenantId, long personId, Rule rule)
        {
            // log src to display when errors
            var src = $"{this.GetType().FullName}.ExecuteRule_AlycOperationAsync";

            // get data records
            var repoOperacion = await GetRepositoryAsync(tenantId, "SosAlycOperacion", true);
            // Both repositories are fetched with the flag set to true and passed to
            // InitializeDS_AlycOperacion to build the data set the segment is made from.
            var repoEntity = await GetRepositoryAsync(tenantId, "People.Customer.Output", true);

            // -------------------------------------
            // Variables to Render DataSet
            // -------------------------------------
            var ds = this.InitializeDS_AlycOperacion(tenantId, repoOperacion, repoEntity);

            // -------------------------------------
            // Variables to check if the rule achieve the condition
            // -------------------------------------
            var result = new RuleResult
            {
                OriginOperation = "AlycOperacion",
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName
            };
            // build the segment
            var seg = await GetSosSegmentedInfoForSosOperacion(tenantId, personId, ds, rule);
            // we have to exclude certain columns to display
            foreach (var column in seg.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
            {
                // Labels are taken in statement order with the Id column skipped. Each record
                // below uses the same filter and order, so label i lines up with record value i.
                result.ColumnLabels.Add(column.Name);
            }

            // count
            try
            {
                // The count is run first, so a rule with no matching operations never runs the row
                // query.
                result.Count = SegmentService.CountSegmentedData(tenantId, seg, true);
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Alyc.Operacion"), src, ex);
            }
            // IsMatch depends only on the rule and the count, not on the fetched rows.
            result.IsMatch = ComputeIsMatch(rule, result.Count);
            // generate records
            if (result.Count > 0)
            {
                // When the count is zero, the result still carries its labels but no records.
                try
                {
                    foreach (var data in SegmentService.GetSegmentedData(tenantId, seg, true))
                    {
                        // The Id value becomes the record key. Convert.ToString returns an empty
                        // string for a null Id.
                        var record = new RuleResultRecord(Convert.ToString(data["Id"]));
                        foreach (var column in seg.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                        {
                            // Values are read by column Name, the same key listed in ColumnLabels,
                            // and converted to text with ConvertToString.
                            record.Columns.Add(ConvertToString(data[column.Name]));
                        }
                        result.Records.Add(record);
                    }
                }
                catch (Exception ex)
                {
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Alyc.Operacion"), src, ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Build-step options are shared: Alyc and Banking both call the same accumulator helper
        /// with unchanged arguments.
        /// </summary>
        private async Task<NameValue[]> GetDSColBuildStepOptions_AlycOperacionAsync(int? tenantId, DataSetColumn dataSetColumn, int step, string[] selectedValues)
        {
            return await this.GetAlycBankingConcesionariosAccumulatorStepsAsync(tenantId, dataSetColumn, step, selectedValues);
        }

        private async Task<NameValue[]> GetDSColValueOptions_AlycOperationAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            // tenantId.Value throws InvalidOperationException when tenantId is null, so this path
            // needs a tenant.
            return await this.GetAlycOperacionValueOptionsAsync(tenantId.Value, dataSetColumn);
        }

        /// <summary>
        /// Runs the fixed risk-assessment select for one entity and returns its rows. Any failure
        /// is rethrown as a PeltafenComplianceException with a localized message and this method's
        /// name.
        /// </summary>
        private IEnumerable<IDataModel> GetRiskAssessmentSegmentedData_AlycOperacion(int? tenantId, string entityIdKind, object entityId, DateTime? fr, DateTime? to)
        {
            var seg = SosSegmentedInfoService.BuildForRiskAssessmentGetSegmentedData_AlycOperacion(tenantId, entityIdKind, entityId, fr, to);
            try
            {
                return SegmentService.GetSegmentedData(tenantId, seg, true);
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Alyc.Operacion"), this.GetType().FullName + ".GetRiskAssessmentSegmentedData_AlycOperacion", ex);
            }
        }

        /// <summary>
        /// Counts rows for the same segment the data method builds. Fetch and count therefore use
        /// one set of filters, and when both dates are null that includes the TOP 1 limit.
        /// </summary>
        private int GetRiskAssessmentSegmentedDataCount_AlycOperacion(int? tenantId, string entityIdKind, object entityId, DateTime? fr, DateTime? to)
        {
            var seg = SosSegmentedInfoService.BuildForRiskAssessmentGetSegmentedData_AlycOperacion(tenantId, entityIdKind, entityId, fr, to);
            try
            {
                return SegmentService.CountSegmentedData(tenantId, seg, true);
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Alyc.Operacion"), this.GetType().FullName + ".GetRiskAssessmentSegmentedDataCount_AlycOperacion", ex);
            }
        }

        #endregion

        #region BankingOperacion

        /// <summary>
        /// Same steps as the Alyc rule builder, but on the BankingOperacion tables and its
        /// RiskLevel object. The raw person filter refers to [Sos].[BankingOperacion], and the
        /// segment is named for Banking.
        /// </summary>
        private async Task<Segment> BuildForRule_BankingOperacionAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            var d = new DatabaseObject(Peltafen.Compliance.SosModule.DataModels.Database.Sos, "BankingOperacion");
            var domain = new DatabaseObject(Peltafen.Compliance.SosModule.DataModels.Database.Sos, "BankingOperacionSpo");
            var cDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.People, Peltafen.Compliance.Data.DataModels.People.Customer.ClassName);
            var drDomain = new DatabaseObject(Peltafen.Compliance.SosModule.DataModels.Database.Sos, "BankingOperacion.OperacionTipo.RiskLevel");
            var pDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.Producto.ClassName);
            var prDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.Producto.ClassName + ".RiskLevel");
            var pcDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.People, Peltafen.Compliance.Data.DataModels.People.Customer.ClassName + ".Product");
            var ofDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.OrigenFondos.ClassName);
            var ofrDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.OrigenFondos.ClassName + ".RiskLevel");
            var ofcDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.People, Peltafen.Compliance.Data.DataModels.People.Customer.ClassName + ".OriginFunds");
            var mpDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.ModalidadPago.ClassName);
            var mprDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.Commons, Peltafen.Compliance.Data.DataModels.Common.ModalidadPago.ClassName + ".RiskLevel");
            var mpcDomain = new DatabaseObject(Peltafen.Compliance.Data.DataModels.Database.People, Peltafen.Compliance.Data.DataModels.People.Customer.ClassName + ".PaymentMethod");
            this.BuildForRuleAddColumns(dataSet, tenantId, d, domain, cDomain, drDomain, pDomain, prDomain, pcDomain, ofDomain, ofrDomain, ofcDomain, mpDomain, mprDomain, mpcDomain, rule, out SelectStatement statement, out string whereEntityConditions);
            // @PersonId in this text gets its value from personId when the condition is added at
            // the end.
            var conditions = $"{whereEntityConditions} AND [Sos].[BankingOperacion].PersonId = @PersonId";
            // get the dates related to the Fr and To Period Codes
            var (To, Fr) = PeriodHelper.GetPeriodoToFr(rule.RuleRiskPeriod.PeriodoCode);
            // we have to add dates conditions
            if (To != null && Fr != null)
            {
                // Added only when the period code yields both dates; the range is inclusive on
                // FechaOperacion of the base Banking table.
                statement.WhereConditions.Add(new SearchCondition(RelationalOperator.And, new Predicate[]
                {
                    new ValuePredicate(new PredicateColumn("FechaOperacion", DataType.DateTime, d, "Operacion_FechaOperacion_Fr"), ComparisonOperator.GreaterThanEqual, Fr),
                    new ValuePredicate(RelationalOperator.And, new PredicateColumn("FechaOperacion", DataType.DateTime, d, "Operacion_FechaOperacion_To"), ComparisonOperator.LessThanEqual, To)
                }));
            }
            // The caller builds its labels and record values from this segment's
            // Statement.Columns.
            var seg = new Segment
            {
                Name = "GetSegmentedData_BankingOperacion",
                Statement = statement
            };
            // finally, include the remaining conditions
            seg.Statement.WhereConditions.Add(new SearchCondition(personId, conditions));

            // Nothing in this method awaits, so the returned task is already complete.
            return seg;
        }

        /// <summary>
        /// Evaluates one rule against a person's Banking operations, with the same count, match and
        /// record steps as the Alyc version. It builds its segment through GenerateSegmentAsync
        /// instead, and its error messages use the Banking display name.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_BankingOperationAsync(int? tenantId, long personId, Rule rule)
        {
            // log src to display when errors
            var src = $"{this.GetType().FullName}.ExecuteRule_BankingOperationAsync";

            // get data records
            var repoOperacion = await GetRepositoryAsync(tenantId, "SosBankingOperacion", true);
            // The Banking operation repository is paired with the same customer-output repository
            // used for Alyc.
            var repoEntity = await GetRepositoryAsync(tenantId, "People.Customer.Output", true);

            // -------------------------------------
            // Variables to Render DataSet
            // -------------------------------------
            var ds = this.InitializeDS_BankingOperacion(tenantId, repoOperacion, repoEntity);

            // -------------------------------------
            // Variables to check if the rule achieve the condition
            // -------------------------------------
            var result = new RuleResult
            {
                OriginOperation = "BankingOperacion",
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName
            };
            // build the segment
            var seg = await GenerateSegmentAsync(ds, rule, tenantId, personId);
            // we have to exclude certain columns to display
            foreach (var column in seg.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
            {
                // Labels skip the Id column in statement order, the same order used for each
                // record's values below.
                result.ColumnLabels.Add(column.Name);
            }

            // count
            try
            {
                // If counting fails, no rows are fetched and the wrapped exception carries src.
                result.Count = SegmentService.CountSegmentedData(tenantId, seg, true);
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Banking.Operacion"), src, ex);
            }
            // The match decision is made from the count alone, before any rows are read.
            result.IsMatch = ComputeIsMatch(rule, result.Count);
            // generate records
            if (result.Count > 0)
            {
                // Skipped entirely when the count is zero, leaving Records empty.
                try
                {
                    foreach (var data in SegmentService.GetSegmentedData(tenantId, seg, true))
                    {
                        // Convert.ToString turns a null Id into an empty key instead of throwing.
                        var record = new RuleResultRecord(Convert.ToString(data["Id"]));
                        foreach (var column in seg.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                        {
                            // Each value is looked up by the same Name used for its label, so
                            // positions in Columns match ColumnLabels.
                            record.Columns.Add(ConvertToString(data[column.Name]));
                        }
                        result.Records.Add(record);
                    }
                }
                catch (Exception ex)
                {
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Banking.Operacion"), src, ex);
                }
            }
            return result;
        }

        private async Task<NameValue[]> GetDSColBuildStepOptions_BankingOperacionAsync(int? tenantId, DataSetColumn dataSetColumn, int step, string[] selectedValues)
        {
            // Uses the same shared accumulator-steps helper as Alyc, so build-step options are
            // identical for both.
            return await this.GetAlycBankingConcesionariosAccumulatorStepsAsync(tenantId, dataSetColumn, step, selectedValues);
        }

        private async Task<NameValue[]> GetDSColValueOptions_BankingOperationAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            // Unlike the Alyc variant, this passes the nullable tenantId without reading .Value,
            // and the column comes first in the argument list.
            return await this.GetBankingOperacionValueOptionsAsync(dataSetColumn, tenantId);
        }

        #endregion
    }
}
