/*
 * Builds a query segment that lists one person's account links from the Sos CuentaPerson view,
 * joined to the account and to three descriptive tables, and filtered by a rule.
 * GetSegmentForRuleAsync first fixes the columns and joins. It then walks the rule's predicates in
 * order, turning each into a column or value predicate and nesting them into search conditions by
 * the rule's predicate groups. Each predicate's value comes from GetValueForRulePredicateAsync,
 * which is handed the partly built segment. Last, it appends a person filter unless the rule
 * already covers a PersonId column, then a tenant filter, and returns the segment.
 */
using Abp.Application.Services;
using Abp.Dependency;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {

        /// <summary>
        /// Builds the segment for one data set and one person. Columns and joins are set before any
        /// predicate is translated, because GetValueForRulePredicateAsync receives the same select
        /// object while the loop runs.
        /// </summary>
        public async Task<Segment> GetSegmentForRuleAsync(int? tenantId, Data.Rules.Rule rule, Data.InfoServices.DataSet dataSet, long personId)
        {
            // The view is the statement's source; the other four objects are only reached through
            // the joins added below.
            DatabaseObject accountView = new DatabaseObject("Sos", "CuentaPerson");
            DatabaseObject accountType = new DatabaseObject("Sos", "Cuenta");
            DatabaseObject accountRelationType = new DatabaseObject("Commons", "Descriptive", "TipoCuenta");
            DatabaseObject relationType = new DatabaseObject("Commons", "Descriptive", "TipoRelacion");
            DatabaseObject signerType = new DatabaseObject("Commons", "Descriptive", "TipoFirmante");

            // The segment takes its name from the data set, so the caller can match result and
            // data set by name.
            var select = new Segment()
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(accountView)
            };
            // Id is added first and gets no caption, unlike every column after it.
            select.Statement.Columns.Add(new Data.Query.Column("Id"));
            select.Statement.Columns.Add(new Data.Query.Column(L("SosCuenta.NumeroCuenta.Caption"), "NumeroCuenta", accountType));
            // Three columns share the name Description, one from each descriptive table. Only
            // their table object and caption tell them apart.
            select.Statement.Columns.Add(new Data.Query.Column(L("SosCuenta.TipoCuentaId.Caption"), "Description", accountRelationType));
            select.Statement.Columns.Add(new Data.Query.Column(L("SosCuenta.Nombre.Caption"), "Nombre", accountType));
            select.Statement.Columns.Add(new Data.Query.Column(L("SosCuenta.FechaApertura.Caption"), "FechaApertura", accountType));
            select.Statement.Columns.Add(new Data.Query.Column(L("SosCuenta.LimiteDescubierto.Caption"), "LimiteDescubierto", accountType));
            select.Statement.Columns.Add(new Data.Query.Column(L("SosCuenta.PerfilTransaccional.Caption"), "PerfilTransaccional", accountType));
            select.Statement.Columns.Add(new Data.Query.Column(L("SosCuenta.PerfilDocumental.Caption"), "PerfilDocumental", accountType));
            select.Statement.Columns.Add(new Data.Query.Column(L("SosCuentaPerson.TipoRelacionId.Caption"), "Description", relationType));
            select.Statement.Columns.Add(new Data.Query.Column(L("SosCuentaPerson.TipoFirmanteId.Caption"), "Description", signerType));
            select.Statement.Columns.Add(new Data.Query.Column(L("SosCuenta.LastActivity.Caption"), "LastActivity", accountType));

            // Inner join: a view row without a matching Cuenta row is dropped from the result.
            select.Statement.Relations.Add(new Relation(RelationType.Inner, accountType,
                new ColumnPredicate(new Data.Query.Column("Id", accountType), ComparisonOperator.EqualTo, new Data.Query.Column("CuentaId", accountView))));
            // Left joins keep every account link even when its type, relation or signer id has no
            // descriptive row; those Description and RiskLevel columns then come back empty.
            select.Statement.Relations.Add(new Relation(RelationType.Left, accountRelationType,
                new ColumnPredicate(new Data.Query.Column("Id", accountRelationType), ComparisonOperator.EqualTo, new Data.Query.Column("TipoCuentaId", accountType))));
            select.Statement.Relations.Add(new Relation(RelationType.Left, relationType,
                new ColumnPredicate(new Data.Query.Column("Id", relationType), ComparisonOperator.EqualTo, new Data.Query.Column("TipoRelacionId", accountView))));
            select.Statement.Relations.Add(new Relation(RelationType.Left, signerType,
                new ColumnPredicate(new Data.Query.Column("Id", signerType), ComparisonOperator.EqualTo, new Data.Query.Column("TipoFirmanteId", accountView))));

            // searchConditions is the root condition. The stack holds the groups currently open,
            // innermost on top; a predicate always goes into the top group, or into the root when
            // the stack is empty.
            var searchConditions = new SearchCondition();
            var openedSearchConditions = new Stack<SearchCondition>();

            for (var i = 0; i < rule.Predicates.Count; i++)
            {
                var rulePredicate = rule.Predicates[i];
                // Several groups may start at the same predicate, so this is a count rather than a
                // yes or no, and each one pushes its own condition.
                var predicateGroupsCount = rule.PrediateGroups.Count(x => x.Start == i);
                if (predicateGroupsCount > 0)
                {
                    var enclosing = openedSearchConditions.Count > 0 ? openedSearchConditions.Peek() : searchConditions;
                    // Example: predicates p0, p1, p2 with one group Start=1, End=2 and p1's
                    // relation Or. At i=1 the root already holds p0, so the new group is pushed
                    // with Or. p1 is then the group's first entry and loses its own relation.
                    var outerRelation = enclosing.Predicates.Count == 0 ? RelationalOperator.None : rulePredicate.Relation;
                    for (var j = 0; j < predicateGroupsCount; j++)
                    {
                        // Only the outermost new group takes the predicate's relation to link to
                        // what came before, and none when it opens its enclosing condition. The
                        // inner groups opened at the same index have nothing before them, so they
                        // use None.
                        openedSearchConditions.Push(new SearchCondition(j == 0 ? outerRelation : RelationalOperator.None));
                    }
                }

                Predicate predicate;
                // The named columns below live on the joined tables rather than on the view, so
                // each gets its own branch naming the table and a fixed data type. Any other name
                // falls through to the generic branch on the view.
                if (rulePredicate.ColumnName == "TipoCuentaId")
                {
                    // When the value returned is a Column, the rule compares two columns and a
                    // ColumnPredicate is built; anything else is used as a literal in a
                    // ValuePredicate.
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, select, DataType.NUMERIC, rulePredicate);
                    if (value is Data.Query.Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                            new Data.Query.Column("TipoCuentaId", accountType), rulePredicate.Comparison.ToComparisonOperator(), (Data.Query.Column)value);
                    }
                    else
                    {
                        // The last PredicateColumn argument is built from the table and column
                        // name, here Cuenta_TipoCuentaId.
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("TipoCuentaId", DataType.NUMERIC, accountType, "Cuenta_TipoCuentaId"),
                            rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else if (rulePredicate.ColumnName == "PerfilTransaccional")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, select, DataType.BOOLEAN, rulePredicate);
                    if (value is Data.Query.Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                            new Data.Query.Column("PerfilTransaccional", accountType), rulePredicate.Comparison.ToComparisonOperator(), (Data.Query.Column)value);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PerfilTransaccional", DataType.BOOLEAN, accountType, "Cuenta_PerfilTransaccional"),
                            rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else if (rulePredicate.ColumnName == "PerfilDocumental")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, select, DataType.BOOLEAN, rulePredicate);
                    if (value is Data.Query.Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                            new Data.Query.Column("PerfilDocumental", accountType), rulePredicate.Comparison.ToComparisonOperator(), (Data.Query.Column)value);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("PerfilDocumental", DataType.BOOLEAN, accountType, "Cuenta_PerfilDocumental"),
                            rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else if (rulePredicate.ColumnName == "LastActivity")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, select, DataType.DATETIME, rulePredicate);
                    if (value is Data.Query.Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                            new Data.Query.Column("LastActivity", accountType), rulePredicate.Comparison.ToComparisonOperator(), (Data.Query.Column)value);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("LastActivity", DataType.DATETIME, accountType, "Cuenta_LastActivity"),
                            rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }

                else if (rulePredicate.ColumnName == "Sos.CuentaPerson.TipoCuentaId.RiskLevel")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, select, DataType.STRING, rulePredicate);
                    if (value is Data.Query.Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                           new Data.Query.Column("RiskLevel", accountRelationType), rulePredicate.Comparison.ToComparisonOperator(), (Data.Query.Column)value);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.STRING, accountRelationType, "TipoCuenta_RiskLevel"),
                           rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else if (rulePredicate.ColumnName == "Sos.CuentaPerson.TipoRelacionId.RiskLevel")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, select, DataType.STRING, rulePredicate);
                    if (value is Data.Query.Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                           new Data.Query.Column("RiskLevel", relationType), rulePredicate.Comparison.ToComparisonOperator(), (Data.Query.Column)value);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.STRING, relationType, "TipoRelacion_RiskLevel"),
                           rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else if (rulePredicate.ColumnName == "Sos.CuentaPerson.TipoFirmanteId.RiskLevel")
                {
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, select, DataType.STRING, rulePredicate);
                    if (value is Data.Query.Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                           new Data.Query.Column("RiskLevel", signerType), rulePredicate.Comparison.ToComparisonOperator(), (Data.Query.Column)value);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn("RiskLevel", DataType.STRING, signerType, "TipoFirmante_RiskLevel"),
                           rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }
                else
                {
                    // The generic branch matches the rule's column name against the data-set
                    // column name. First throws when no column matches.
                    var column = dataSet.Columns.First(x => x.ColumnName == rulePredicate.ColumnName);
                    // Here the data type comes from the matching data-set column instead of a
                    // fixed type.
                    var value = await GetValueForRulePredicateAsync(tenantId, personId, select, column.DataType, rulePredicate);
                    if (value is Data.Query.Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                           new Data.Query.Column(column.ColumnName, accountView), rulePredicate.Comparison.ToComparisonOperator(), (Data.Query.Column)value);
                    }
                    else
                    {
                        // The name is prefixed with CuentaPerson_, so a data-set column Foo gives
                        // CuentaPerson_Foo.
                        predicate = new ValuePredicate(rulePredicate.Relation, new PredicateColumn(column.ColumnName, column.DataType, accountView, $"CuentaPerson_{column.ColumnName}"),
                           rulePredicate.Comparison.ToComparisonOperator(), value);
                    }
                }

                // TryPeek finds the innermost open group; only when no group is open does the
                // predicate go to the root.
                if (openedSearchConditions.TryPeek(out var openedSearchcondition))
                {
                    // The first predicate in a condition has nothing to its left, so its relation
                    // is cleared whatever the rule says.
                    if (openedSearchcondition.Predicates.Count() == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }
                    openedSearchcondition.Predicates.Add(predicate);
                }
                else
                {
                    if (searchConditions.Predicates.Count() == 0)
                    {
                        predicate.Relation = RelationalOperator.None;
                    }
                    searchConditions.Predicates.Add(predicate);
                }

                // Recounted for groups that end at this predicate, and they are closed one per
                // count. Each pop attaches the closed group to the next outer open group, or to
                // the root. If more groups end here than are open, Pop throws
                // InvalidOperationException. In the example above, at i=2 the group holding p1 and
                // p2 is popped into the root after p0, giving p0 Or (p1 p2).
                predicateGroupsCount = rule.PrediateGroups.Count(x => x.End == i);
                if (predicateGroupsCount > 0)
                {
                    for (var j = 0; j < predicateGroupsCount; j++)
                    {
                        var closedSearchcondition = openedSearchConditions.Pop();
                        if (openedSearchConditions.TryPeek(out openedSearchcondition))
                        {
                            // A closed group is added as a single entry of its parent, keeping the
                            // relation it was pushed with.
                            openedSearchcondition.Predicates.Add(closedSearchcondition);
                        }
                        else
                        {
                            searchConditions.Predicates.Add(closedSearchcondition);
                        }
                    }
                }
            }

            // The root is only added when the rule gave at least one predicate, so an empty rule
            // leaves no empty WHERE entry.
            if (searchConditions.Predicates.Count > 0)
            {
                select.Statement.WhereConditions.Add(searchConditions);
            }

            // When the rule already uses the data set's PersonId column, no extra person filter is
            // added and the rule's own condition decides which person is matched.
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                // The first WHERE entry has nothing to its left, so None is used when the list is
                // empty; otherwise the filter is joined with And.
                var relationalOperator = select.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
                select.Statement.WhereConditions.Add(new SearchCondition(relationalOperator,
                   new ValuePredicate(new PredicateColumn("PersonId", DataType.NUMERIC, accountView, "CuentaPerson_PersonId"), ComparisonOperator.EqualTo, personId)));
            }

            // The tenant filter is always appended, joined with And when any condition already
            // exists, otherwise it becomes the only WHERE entry.
            var relationalOperator2 = select.Statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
            select.Statement.WhereConditions.Add(new SearchCondition(relationalOperator2,
                new ValuePredicate(new PredicateColumn("TenantId", DataType.STRING, accountView, "CuentaPerson_TenantId"), ComparisonOperator.EqualTo, tenantId)));

            return select;
        }

    }
}
