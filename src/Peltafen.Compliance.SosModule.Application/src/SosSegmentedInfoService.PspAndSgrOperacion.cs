/*
 * Runs compliance rules and risk-assessment queries against a person's Psp and Sgr operations, and
 * supplies the option lists for their data-set columns. For a rule, the code fetches the
 * repositories, initializes the data set, and builds a segment (a select statement with joins and
 * filters). It then counts the segment's rows, decides IsMatch from that count, and reads the rows
 * into records only when the count is positive. The risk-assessment path builds a fixed query on
 * the Sgr operation table, joined to descriptive tables and to the customer or supplier table, and
 * then either fetches its rows or counts them. Failures from the segment service are rethrown as
 * PeltafenComplianceException with a localized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Abp.Extensions;
using Abp.Localization;
using Peltafen.Compliance.Sos.Core.SosOperacions.SgrOperacions;
using Peltafen.Compliance.Sos.Core.SosPerson.IndividualOutput;
using Peltafen.Compliance.Sos.Core.SosOperacions.PspOperacions;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Tenancy;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.IO;
using Peltafen.Compliance.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Uow;

using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Servicio de segmentacion de datos genericos
    /// </summary>
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        #region Operation: PspOperacion

        /// <summary>
        /// Runs one rule against the person's Psp operations and returns labels, match count,
        /// IsMatch, and records. Any failure in counting or reading is rethrown as
        /// PeltafenComplianceException.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_PspOperationAsync(int? tenantId, long personId, Rule rule)
        {
            // Both catch blocks below pass this name as the exception source, so a failure in
            // counting and a failure in reading report the same origin.
            var sourceName = this.GetType().FullName + ".ExecuteRule_PspOperationAsync";

            // Both repositories are fetched before the data set is built, because
            // InitializeDS_PspOperacion takes the operations repository and the customer output
            // repository together.
            var operacionRepo = await GetRepositoryAsync(tenantId, "SosPspOperacion", true);
            var individualOutputRepo = await GetRepositoryAsync(tenantId, "People.Customer.Output", true);

            var dataSet = InitializeDS_PspOperacion(tenantId, operacionRepo, individualOutputRepo);

            // The rule's identity fields are copied onto the result so that a caller holding
            // several results can tell which info service and data set produced each one.
            var ruleResult = new RuleResult()
            {
                OriginOperation = "PspOperacion",
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName,
            };

            // Every later step reads this segment's statement columns, so it must be built before
            // the labels and records.
            var segOperation = await BuildForRule_PspOperacionAsync(dataSet, tenantId, personId, rule);

            // This query is deferred and is enumerated twice: once for the labels and once for
            // every row. Both passes see the same columns in the same order. The filter tests
            // ColumnName, while the labels and row lookups use Name.
            var selectedColumns =
                from x in segOperation.Statement.Columns
                where !"Id".Equals(x.ColumnName)
                select x;

            foreach (var column in selectedColumns)
            {
                // Labels are added in the same order as each record's values, so ColumnLabels[i]
                // names entry.Columns[i].
                ruleResult.ColumnLabels.Add(column.Name);
            }

            // The count runs before any rows are read, so IsMatch can be decided without fetching
            // data.
            try
            {
                ruleResult.Count = SegmentService.CountSegmentedData(tenantId, segOperation, true);
            }
            catch (Exception excp)
            {
                // The message joins the localized failure text with the Psp display name, and the
                // original exception is kept as the inner exception.
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - "
                    + L("DS.DisplayName.Sos.Psp.Operacion"), sourceName, excp);
            }

            // IsMatch depends only on the rule and the count, not on the contents of the rows.
            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);

            // With a count of zero, the second query is skipped and Records stays as it was when
            // the result was created.
            if (ruleResult.Count > 0)
            {
                try
                {
                    // Each row is indexed by column name. The Id lookup and every selected
                    // column's Name must therefore exist in the returned row.
                    foreach (var row in SegmentService.GetSegmentedData(tenantId, segOperation, true))
                    {
                        // The excluded Id column becomes the record key, and only the remaining
                        // columns become its values.
                        var entry = new RuleResultRecord(Convert.ToString(row["Id"]));
                        foreach (var column in selectedColumns)
                        {
                            // Values are converted to strings in label order, which keeps each
                            // record aligned with ColumnLabels.
                            entry.Columns.Add(ConvertToString(row[column.Name]));
                        }
                        ruleResult.Records.Add(entry);
                    }
                }
                catch (Exception excp)
                {
                    // If enumeration fails partway, the records already added are discarded
                    // together with the result, because the exception propagates.
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - "
                        + L("DS.DisplayName.Sos.Psp.Operacion"), sourceName, excp);
                }
            }

            return ruleResult;
        }

        #region Operation DataSetColumn build methods

        /// <summary>
        /// Builds the options by column name: customer ids or operation numbers taken straight from
        /// the SosPspOperacion table of the current unit of work's context. Results are read
        /// without tracking and limited to the tenant.
        /// </summary>
        private async Task<NameValue[]> GetDSColBuildStepOptions_PspOperacionAsync(int? tenantId,
            DataSetColumn dataSetColumn, int step, string[] selectedValues)
        {
            switch (dataSetColumn.Name)
            {
                case EntityPspInfo.cliId:
                    // This needs an ambient unit of work, because the context comes from
                    // UnitOfWorkManager.Current.
                    var cliContext = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

                    // Name and value are both the operation's PersonId as text, and Distinct
                    // removes repeated values.
                    return await cliContext.SosPspOperacion.AsNoTracking()
                            .Where(e => e.TenantId == tenantId)
                            .Select(e => e.PersonId)
                            .Distinct()
                            .Select(e => new NameValue(e.ToString(), e.ToString()))
                            .ToArrayAsync();

                // Operation numbers are used unchanged as both the name and the value of each
                // option.
                case EntityPspInfo.operacionNro:
                    var entityContext = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

                    // Distinct runs on the raw operation numbers before the projection, so a
                    // number shared by several operations appears once.
                    return await entityContext.SosPspOperacion.AsNoTracking()
                            .Where(e => e.TenantId == tenantId)
                            .Select(e => e.OperacionNro)
                            .Distinct()
                            .Select(e => new NameValue(e, e))
                            .ToArrayAsync();
            }

            // Any column name other than the two cases reaches this throw.
            throw new SosComplianceException("NotImplemented - '" + dataSetColumn.Name + "'");
        }

        /// <summary>
        /// Returns the same lists as the build-step variant for the same two columns, so the two
        /// methods must be changed together to stay consistent.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_PspOperationAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            switch (dataSetColumn.Name)
            {
                case EntityPspInfo.cliId:
                    var cliContext = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

                    // Person ids are made distinct and then turned into text for both the name and
                    // the value of each option.
                    return await cliContext.SosPspOperacion.AsNoTracking()
                            .Where(e => e.TenantId == tenantId)
                            .Select(e => e.PersonId)
                            .Distinct()
                            .Select(e => new NameValue(e.ToString(), e.ToString()))
                            .ToArrayAsync();

                case EntityPspInfo.operacionNro:
                    var entityContext = await UnitOfWorkManager.Current.GetDbContextAsync<ComplianceDbContext>();

                    // Each distinct operation number yields one option whose name and value are
                    // both that number.
                    return await entityContext.SosPspOperacion.AsNoTracking()
                            .Where(e => e.TenantId == tenantId)
                            .Select(e => e.OperacionNro)
                            .Distinct()
                            .Select(e => new NameValue(e, e))
                            .ToArrayAsync();
            }

            // Any other column name throws here, just as in the build-step variant.
            throw new SosComplianceException("NotImplemented - '" + dataSetColumn.Name + "'");
        }

        #endregion

        #endregion

        #region Operation: SgrOperacion

        /// <summary>
        /// Sgr counterpart of the Psp rule execution: the same steps and the same error wrapping,
        /// with Sgr repositories and display name.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_SgrOperationAsync(int? tenantId, long personId, Rule rule)
        {
            var sourceName = this.GetType().FullName + ".ExecuteRule_SgrOperationAsync";

            // The Sgr operations repository is paired with the customer output repository to
            // initialize the Sgr data set.
            var operacionRepo = await GetRepositoryAsync(tenantId, "SosSgrOperacion", true);
            var individualOutputRepo = await GetRepositoryAsync(tenantId, "People.Customer.Output", true);

            var dataSet = InitializeDS_SgrOperacion(tenantId, operacionRepo, individualOutputRepo);

            var ruleResult = new RuleResult()
            {
                OriginOperation = "SgrOperacion",
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName,
            };

            // The segment here comes from GetDataSetSegment, which is given the data set, the
            // rule, the tenant and the person.
            var segOperation = await GetDataSetSegment(dataSet, rule, tenantId, personId);

            // Id is left out here and read separately as each record's key, exactly as in the Psp
            // path.
            var selectedColumns =
                from x in segOperation.Statement.Columns
                where !"Id".Equals(x.ColumnName)
                select x;

            foreach (var column in selectedColumns)
            {
                ruleResult.ColumnLabels.Add(column.Name);
            }

            try
            {
                // The count comes first, so the match decision below needs no row data.
                ruleResult.Count = SegmentService.CountSegmentedData(tenantId, segOperation, true);
            }
            catch (Exception excp)
            {
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - "
                    + L("DS.DisplayName.Sos.Sgr.Operacion"), sourceName, excp);
            }

            // The match flag is set from the rule and the count before any rows are fetched.
            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);

            // Rows are fetched only when at least one matched, so an empty result costs a single
            // query.
            if (ruleResult.Count > 0)
            {
                try
                {
                    // Each row must contain an Id and every selected column's Name, because both
                    // are looked up by name.
                    foreach (var row in SegmentService.GetSegmentedData(tenantId, segOperation, true))
                    {
                        var entry = new RuleResultRecord(Convert.ToString(row["Id"]));
                        foreach (var column in selectedColumns)
                        {
                            entry.Columns.Add(ConvertToString(row[column.Name]));
                        }
                        ruleResult.Records.Add(entry);
                    }
                }
                catch (Exception excp)
                {
                    // A failure while reading rows discards the partly filled result and reports
                    // the Sgr display name.
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - "
                        + L("DS.DisplayName.Sos.Sgr.Operacion"), sourceName, excp);
                }
            }

            return ruleResult;
        }

        /// <summary>
        /// Builds the rule query for Sgr operations in this order: main table and tenant scheme,
        /// fixed select list, catalog joins, person filters, the rule's predicates, time filters,
        /// and finally ordering by operation date.
        /// </summary>
        private async Task<Segment> BuildForRule_SgrOperacionAsync(DataSet dataSet, int? tenantId,
            long personId, Rule rule)
        {
            // This repository is used only for its DbTable, which the person ownership filter
            // below compares against.
            var individualRepo = await GetRepositoryAsync(tenantId, EntityIndividualOutputInfo.tableName, true);

            // The main table is taken from the data set by the rule's MainEntityUnitName, so that
            // name must resolve to an entity in this data set.
            var segment = new Segment
            {
                Name = this.GetType().FullName + "-BuildRule-SgrOperacion",
                Statement = new SelectStatement(GetMainEntityInSegment(dataSet, rule.MainEntityUnitName).DbTable)
            };

            // Set AuthorizationScheme
            AuthorizationScheme.Set(segment.Statement, tenantId, a => { a.Column("TenantId").IsEqualTo(tenantId); });

            #region Select list

            // Id is listed first; the rule execution code skips it for labels and reads it as the
            // record key.
            segment.Statement.Columns.Add(new Column("Id"));
            segment.Statement.Columns.Add(new Column("OperacionNro"));
            segment.Statement.Columns.Add(new Column("Sgr.OperacionTipo.Id", "OperacionTipoId"));
            segment.Statement.Columns.Add(new Column("Sgr.OperacionTipo.OperacionTipoId", "OperacionTipoCodId"));
            segment.Statement.Columns.Add(new Column("Sgr.OperacionTipo.OperacionTipoCodId.Description", "OperacionTipoCodIdDescription"));
            segment.Statement.Columns.Add(new Column("FechaOperacion"));
            segment.Statement.Columns.Add(new Column("Sgr.TipoPago.Id", "TipoPagoId"));
            segment.Statement.Columns.Add(new Column("Sgr.TipoPago.TipoPagoId", "TipoPagoCodId"));
            segment.Statement.Columns.Add(new Column("Sgr.TipoPago.TipoPagoCodId.Description", "TipoPagoCodIdDescription"));
            segment.Statement.Columns.Add(new Column("MonedaOpId"));
            segment.Statement.Columns.Add(new Column("MontoMonedaOperacion"));
            segment.Statement.Columns.Add(new Column("MontoLocal"));
            segment.Statement.Columns.Add(new Column("TipoCambio"));
            segment.Statement.Columns.Add(new Column("NroRecibo"));
            segment.Statement.Columns.Add(new Column("Coeficiente"));
            segment.Statement.Columns.Add(new Column("FechaReporte"));
            segment.Statement.Columns.Add(new Column("NroReporte"));
            segment.Statement.Columns.Add(new Column("FechaRegistroReporte"));
            segment.Statement.Columns.Add(new Column("FechaActualizacion"));

            #endregion
            #region Joins

            // Relations
            segment.Statement.Relations.Add(new Relation(RelationType.Left, dataSet.OperationDataLinks[EntitySgrInfo.tableName].DataSetTable.DbTable)
                .Add(new ColumnPredicate(new Column(EntitySgrInfo.colId, dataSet.OperationDataLinks[EntitySgrInfo.tableName].DataSetTable.DbTable), ComparisonOperator.Equals, new Column("SgrOperacionId"))));

            // The joins form a chain: the Sgr table joins on SgrOperacionId, this operation-type
            // catalog joins on the Sgr table's OperacionTipoId, and the code catalog joins on this
            // catalog. Each join refers to a table added earlier, so their order matters. Left
            // joins keep operations that have no matching catalog row.
            segment.Statement.Relations.Add(new Relation(RelationType.Left, dataSet.OperationDataLinks[EntitySgrOperacionCatalogTypeIdInfo.tableName].DataSetTable.DbTable)
                .Add(new ColumnPredicate(new Column(EntitySgrOperacionCatalogTypeIdInfo.colId, dataSet.OperationDataLinks[EntitySgrOperacionCatalogTypeIdInfo.tableName].DataSetTable.DbTable), ComparisonOperator.Equals, new Column(EntitySgrInfo.colOperacionTipoId, dataSet.OperationDataLinks[EntitySgrInfo.tableName].DataSetTable.DbTable))));

            // The code catalog matches on a column of the operation-type catalog, so it must come
            // after the join above.
            segment.Statement.Relations.Add(new Relation(RelationType.Left, dataSet.OperationDataLinks[EntitySgrOperacionCatalogCodIdInfo.tableName].DataSetTable.DbTable)
                .Add(new ColumnPredicate(new Column(EntitySgrOperacionCatalogCodIdInfo.colId, dataSet.OperationDataLinks[EntitySgrOperacionCatalogCodIdInfo.tableName].DataSetTable.DbTable), ComparisonOperator.Equals, new Column(EntitySgrOperacionCatalogCodIdInfo.colOperacionTipoId, dataSet.OperationDataLinks[EntitySgrOperacionCatalogTypeIdInfo.tableName].DataSetTable.DbTable))));

            // The payment-type catalog joins on the Sgr table's TipoPagoId, in the same way as the
            // operation-type catalog.
            segment.Statement.Relations.Add(new Relation(RelationType.Left, dataSet.OperationDataLinks[EntitySgrTipoPagoTypeIdInfo.tableName].DataSetTable.DbTable)
                .Add(new ColumnPredicate(new Column(EntitySgrTipoPagoTypeIdInfo.colId, dataSet.OperationDataLinks[EntitySgrTipoPagoTypeIdInfo.tableName].DataSetTable.DbTable), ComparisonOperator.Equals, new Column(EntitySgrInfo.colTipoPagoId, dataSet.OperationDataLinks[EntitySgrInfo.tableName].DataSetTable.DbTable))));

            // The payment code catalog matches on the payment-type catalog, so it must follow it.
            segment.Statement.Relations.Add(new Relation(RelationType.Left, dataSet.OperationDataLinks[EntitySgrTipoPagoCodIdInfo.tableName].DataSetTable.DbTable)
                .Add(new ColumnPredicate(new Column(EntitySgrTipoPagoCodIdInfo.colId, dataSet.OperationDataLinks[EntitySgrTipoPagoCodIdInfo.tableName].DataSetTable.DbTable), ComparisonOperator.Equals, new Column(EntitySgrTipoPagoCodIdInfo.colTipoPagoId, dataSet.OperationDataLinks[EntitySgrTipoPagoTypeIdInfo.tableName].DataSetTable.DbTable))));

            #endregion
            #region Filters

            // Only main entity
            segment.Statement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new Column(EntitySgrInfo.colEntidadId, dataSet.OperationDataLinks[EntitySgrInfo.tableName].DataSetTable.DbTable), ComparisonOperator.Equals, personId)));

            // Person ownership predicate
            segment.Statement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn(EntityIndividualOutputInfo.colId, DataType.RowIdentifier, individualRepo.DbTable, "EntityPersonRepo_Id"), ComparisonOperator.Equals, personId)));

            #endregion
            #region Rule Predicate Groups

            // Priority is given to possible predicate groupings by rule
            var swgroups = new Stack<RulePredicateGroup>();
            // SingleOrDefault throws if more than one group starts at the root predicate's index,
            // and gives null when none does. At most one group may therefore start at the root.
            var wgroup = rule.Groups.SingleOrDefault(x => x.Start == rule.RootPredicate.Index);
            if (wgroup != null)
            {
                // The root's group is pushed so that predicate building begins inside it.
                swgroups.Push(wgroup);
            }

            // The empty condition is attached to the where list first and is then passed to
            // AddPredicate along with the segment, which fills it.
            var wsearchCondition = new SearchCondition();
            segment.Statement.WhereConditions.Add(wsearchCondition);

            #endregion

            // Building starts at the root predicate with no parent, using the group stack prepared
            // above.
            AddPredicate(segment, wsearchCondition, rule.RootPredicate, dataSet, rule,
                null, swgroups, 0);

            // Time filters are applied after the rule's predicates have been added.
            ApplyTimeElapsedFilters(segment, rule, false);

            #region Order by

            // No sort direction is given here, unlike the risk-assessment query, which sorts
            // descending.
            segment.Statement.OrderColumns.Add(new OrderColumn("FechaOperacion"));

            #endregion

            return segment;
        }

        #region Operation Risk Assessment GetSegmentedData methods

        /// <summary>
        /// Genera la consulta de operacionnes para la persona selecionada
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="entityIdKind">
        ///     Acordarse que este campo determina la table PersonXX.A partir deeste se hace la busquesda en la entidad de SOs
        /// </param>
        /// <param name="entityId">Id Del ciente por el que se realizara</param>
        private static Segment BuildForRiskAssessmentGetSegmentedData_SgrOperacion(int? tenantId, string entityIdKind, object entityId, DateTime? fr, DateTime? to)
        {
            // An entityIdKind of exactly "SupplierId" selects People.Supplier. Any other value,
            // including null or "CustomerId", selects People.Customer.
            DatabaseObject personEntity;
            // Se setean las tablas de la base de datos que estaran involucradas
            var mainEntityDbTable = new DatabaseObject("Sos", "SgrOperacion");
            var tipooperacion = new DatabaseObject("Commons", "Descriptive", "TipoOperacion");
            var productoTable = new DatabaseObject("Commons", "Descriptive", "Producto");

            // The literal is the receiver, so a null entityIdKind does not throw and falls through
            // to the customer table.
            if ("SupplierId".Equals(entityIdKind))
            {
                personEntity = new DatabaseObject("People", "Supplier");
            }
            else
            {
                personEntity = new DatabaseObject("People", "Customer");
            }

            var mysegment = new Segment()
            {
                Name = "GetSegmentedData_SgrOperacion",
                Statement = new SelectStatement(mainEntityDbTable)
            };
            // With no bounds, Top 1 combined with the descending date order at the end returns
            // only the latest operation. If just one bound is given, neither this modifier nor the
            // date filter applies, and every operation is returned.
            if (!fr.HasValue && !to.HasValue)
            {
                // Only get the most recent if is no date range specified
                mysegment.Statement.Modifiers.Add(new TopModifier(1));
            }
            #region Consulta
            // The first eighteen columns come from the operation table. The entries that name
            // tipooperacion or productoTable read from those joined descriptive tables.
            mysegment.Statement.Columns.Add(new Column("Id"));
            mysegment.Statement.Columns.Add(new Column("OperacionNro"));
            mysegment.Statement.Columns.Add(new Column("OperacionTipoId"));
            mysegment.Statement.Columns.Add(new Column("OperacionTipoId.Description", "Description", tipooperacion));
            mysegment.Statement.Columns.Add(new Column("Sos.Sgr.Operacion.OperacionTipoId.RiskLevel", "RiskLevel", tipooperacion));
            mysegment.Statement.Columns.Add(new Column("Sos.Sgr.Operacion.OperacionTipoId.RiskLevel.Info", "Description", tipooperacion));
            mysegment.Statement.Columns.Add(new Column("FechaOperacion"));
            mysegment.Statement.Columns.Add(new Column("FechaInformacion"));
            mysegment.Statement.Columns.Add(new Column("ProductoId"));
            mysegment.Statement.Columns.Add(new Column("ProductoId.Description", "Description", productoTable));
            mysegment.Statement.Columns.Add(new Column("Sos.Sgr.Operacion.ProductoId.RiskLevel", "RiskLevel", productoTable));
            mysegment.Statement.Columns.Add(new Column("Sos.Sgr.Operacion.ProductoId.RiskLevel.Info", "Description", productoTable));
            mysegment.Statement.Columns.Add(new Column("MonedaOperacionId"));
            mysegment.Statement.Columns.Add(new Column("MontoMonedaOperacion"));
            mysegment.Statement.Columns.Add(new Column("MontoMonedaLocal"));
            mysegment.Statement.Columns.Add(new Column("Coeficiente"));
            mysegment.Statement.Columns.Add(new Column("EmpresaTransaccionId"));
            mysegment.Statement.Columns.Add(new Column("SucursalTransaccionId"));
            #endregion

            // Se hacen los joins de las tablas
            mysegment.Statement.Relations.Add(new Relation(RelationType.Left, tipooperacion,
                new ColumnPredicate(new Column(null, "Id", tipooperacion), ComparisonOperator.Equals, new Column(null, "OperacionTipoId", mainEntityDbTable))));
            // Left join, so an operation with no matching product row is still returned with empty
            // product columns.
            mysegment.Statement.Relations.Add(new Relation(RelationType.Left, productoTable,
                new ColumnPredicate(new Column(null, "Id", productoTable), ComparisonOperator.Equals, new Column(null, "ProductoId", mainEntityDbTable))));
            // Inner join, so an operation whose PersonId has no row in the chosen person table is
            // dropped. The entity id filter below tests that table's Id, not the operation's.
            mysegment.Statement.Relations.Add(new Relation(RelationType.Inner, personEntity,
                new ColumnPredicate(new Column(null, "PersonId", personEntity), ComparisonOperator.Equals, new Column(null, "PersonId", mainEntityDbTable))));

            //Se hacen las condiciones
            // Se condiciona el ID del customer
            mysegment.Statement.WhereConditions.Add(new SearchCondition(new ValuePredicate(new PredicateColumn("Id", DataType.RowIdentifier, personEntity, "EntityRepo_Id"),
                ComparisonOperator.Equals, entityId)));

            // The filter is added only when both bounds are set, and it includes both ends through
            // GreaterThanEquals and LessThanEquals.
            if (fr.HasValue && to.HasValue) {
                // Se hace en cuenta el Rango de fechas indicado.
                mysegment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.And,
                    new ValuePredicate(new PredicateColumn("FechaOperacion",DataType.DateTime2,mainEntityDbTable,"Operacion_FechaOperacion_Fr"),
                    ComparisonOperator.GreaterThanEquals, fr, true, false),
                    new ValuePredicate(RelationalOperator.And, new PredicateColumn("FechaOperacion", DataType.DateTime2, mainEntityDbTable, "Operacion_FechaOperacion_To"),
                    ComparisonOperator.LessThanEquals, to,true,false)
                    ));
            }
            
            // Se condicionan los tenantId
            mysegment.Statement.WhereConditions.Add(new SearchCondition(RelationalOperator.And,
             new ValuePredicate(new PredicateColumn("TenantId", DataType.Int, personEntity, "EntityRepo_TenantId"),
               ComparisonOperator.Equals, tenantId)));

            // Se ordena por fecha de operacion
            mysegment.Statement.OrderColumns.Add(new OrderColumn("FechaOperacion", null, SortDirection.Descending));
            // Se retorna la busqueda

            return mysegment;
        }

        /// <summary>
        /// Returns list of SOs rows linked to RiskAssessmentInfo (IndividualEvaluacionRiesgoInfo) linked to entity (persona)
        ///   entityIdKind should be CustomerId or SupplierId.
        /// </summary>
        private IEnumerable<IDataModel> GetRiskAssessmentSegmentedData_SgrOperacion(int? tenantId, string entityIdKind, object entityId, DateTime? fr, DateTime? to)
        {
            // The static builder creates a new segment on each call, so nothing is shared between
            // calls.
            var mysegment = BuildForRiskAssessmentGetSegmentedData_SgrOperacion(tenantId, entityIdKind, entityId, fr, to);

            try
            {
                // Se retorna la busqueda
                // Segment service done with its own connection and transaction
                return SegmentService.GetSegmentedData(tenantId, mysegment, true);
            }
            catch (Exception excp)
            {
                // The wrapped message pairs the localized read failure with the Sgr display name
                // and keeps the original exception as the inner exception.
                throw new PeltafenComplianceException(
                    LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Sgr.Operacion"),
                    this.GetType().FullName + ".GetRiskAssessmentSegmentedData_SgrOperacion", excp);
            }
        }
        /// <summary>
        /// Returns count of SOs rows linked to RiskAssessmentInfo (IndividualEvaluacionRiesgoInfo) linked to entity (persona)
        ///   entityIdKind should be CustomerId or SupplierId.
        /// </summary>
        private int GetRiskAssessmentSegmentedDataCount_SgrOperacion(int? tenantId, string entityIdKind, object entityId, DateTime? fr, DateTime? to)
        {
            // The count uses the same segment as the data query, including the Top 1 modifier when
            // no date range is given.
            var mysegment = BuildForRiskAssessmentGetSegmentedData_SgrOperacion(tenantId, entityIdKind, entityId, fr, to);

            try
            {
                // Se retorna la busqueda
                // Segment service done with its own connection and transaction
                return SegmentService.CountSegmentedData(tenantId, mysegment, true);
            }
            catch (Exception excp)
            {
                // Count failures are wrapped with the localized count message and the Sgr display
                // name.
                throw new PeltafenComplianceException(
                    LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Sgr.Operacion"),
                    this.GetType().FullName + ".GetSegmentedDataCount_SgrOperacion", excp);
            }
        }

        #endregion

        #region Operation DataSetColumn build methods

        /// <summary>
        /// Sgr options come from catalog repositories through CreateAppQuery, not from the
        /// operations table. Each option pairs the catalog Id as the name with its CodId as the
        /// value.
        /// </summary>
        private async Task<NameValue[]> GetDSColBuildStepOptions_SgrOperacionAsync(int? tenantId,
            DataSetColumn dataSetColumn, int step, string[] selectedValues)
        {
            switch (dataSetColumn.Name)
            {
                case EntitySgrOperacionCatalogTypeIdInfo.colId:
                    var entityRepo1 = await GetRepositoryAsync(tenantId, EntitySgrOperacionCatalogTypeIdInfo.tableName, true);

                    // The projection runs before Distinct, so only identical Id and CodId pairs
                    // collapse into one.
                    return await entityRepo1.CreateAppQuery()
                            .Select(e => new NameValue(e.Id.ToString(), e.CodId.ToString()))
                            .Distinct()
                            .ToArrayAsync();

                // The product catalog is read the same way, from its own repository.
                case EntitySgrProductoCatalogTypeInfo.colId:
                    var entityRepo2 = await GetRepositoryAsync(tenantId, EntitySgrProductoCatalogTypeInfo.tableName, true);

                    return await entityRepo2.CreateAppQuery()
                            .Select(e => new NameValue(e.Id.ToString(), e.CodId.ToString()))
                            .Distinct()
                            .ToArrayAsync();
            }

            // Column names outside the two catalog cases throw.
            throw new SosComplianceException("NotImplemented - '" + dataSetColumn.Name + "'");
        }

        /// <summary>
        /// Mirrors the build-step variant for the same two catalog columns and returns the same Id
        /// and CodId pairs.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_SgrOperationAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            switch (dataSetColumn.Name)
            {
                case EntitySgrOperacionCatalogTypeIdInfo.colId:
                    var entityRepo1 = await GetRepositoryAsync(tenantId, EntitySgrOperacionCatalogTypeIdInfo.tableName, true);

                    return await entityRepo1.CreateAppQuery()
                            .Select(e => new NameValue(e.Id.ToString(), e.CodId.ToString()))
                            .Distinct()
                            .ToArrayAsync();

                case EntitySgrProductoCatalogTypeInfo.colId:
                    var entityRepo2 = await GetRepositoryAsync(tenantId, EntitySgrProductoCatalogTypeInfo.tableName, true);

                    return await entityRepo2.CreateAppQuery()
                            .Select(e => new NameValue(e.Id.ToString(), e.CodId.ToString()))
                            .Distinct()
                            .ToArrayAsync();
            }

            // Any other column name throws here as well.
            throw new SosComplianceException("NotImplemented - '" + dataSetColumn.Name + "'");
        }

        #endregion

        #endregion
    }
}
