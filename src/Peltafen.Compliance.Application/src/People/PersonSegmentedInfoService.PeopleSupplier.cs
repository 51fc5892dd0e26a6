/*
 * Builds and runs the query behind rules and risk assessments for the People.Supplier data set.
 * BuildForRule_PeopleSupplierAsync turns a rule's flat list of predicates, plus its group start
 * and end markers, into a select over Supplier joined to Person and several lookup tables, always
 * filtered by tenant and, unless the rule already covers it, by person.
 * ExecuteRule_PeopleSupplierAsync builds that segment, asks SegmentService for the count, derives
 * IsMatch from it, and loads rows only when the count is positive. The two risk-assessment methods
 * each build their own segment from an entity id and return either the rows or the count.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Events.Bus;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Errors;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Peltafen.Compliance.Data.DynamicForms;
using System.Linq;
using Abp.Dependency;
using Abp.Localization;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
    {
        #region Rule Building - PeopleSupplier

        /// <summary>
        /// Returns an unexecuted Segment whose statement selects the fixed supplier columns plus
        /// dynamic-form columns and whose WHERE tree mirrors the rule's predicate groups. Predicate
        /// values come from GetValueForRulePredicateAsync, which may yield either a plain value or
        /// a Column; a Column yields a column-to-column comparison and anything else yields a
        /// parameterised comparison. The tenant filter is appended last in every case.
        /// </summary>
        private async Task<Segment> BuildForRule_PeopleSupplierAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            // tenantId must have a value here: reading .Value on a null int? throws
            // InvalidOperationException. The same config is used twice, to add dynamic columns and
            // to build predicates on them.
            var dynFormConfig = GetDynamicFormConfig(tenantId.Value, "People.Supplier");
            var supplier = new DatabaseObject("People", "Supplier");
            var person = new DatabaseObject("People", "Person");
            var empresa = new DatabaseObject("Commons", "Empresa");
            var sucursal = new DatabaseObject("Commons", "Sucursal");
            var actividad = new DatabaseObject("Commons", "Descriptive", "Actividad");
            var formaJuridica = new DatabaseObject("Commons", "Descriptive", "FormaJuridca");
            var condicionFiscal = new DatabaseObject("Commons", "Descriptive", "CondicionFiscal");
            var tipoSujetoObligado = new DatabaseObject("Commons", "Descriptive", "TipoSujetoObligado");
            // The statement is rooted at Supplier; every other table reaches it only through the
            // relations added below.
            var segment = new Segment()
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(supplier),
            };
            // Id is added first and without a label; ExecuteRule_PeopleSupplierAsync leaves it out
            // of the labels and uses it as each record's key instead.
            segment.Statement.Columns.Add(new Column("Id"));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.Name"), "Name", person, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.Identification"), "Identification", person, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.ApellidoMaterno"), "ApellidoMaterno", supplier, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.ApellidoPaterno"), "ApellidoPaterno", supplier, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.PrimerNombre"), "PrimerNombre", supplier, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.SegundoNombre"), "SegundoNombre", supplier, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.EsPep"), "EsPep", supplier, DataType.String));
            // The lookup's Description is selected in place of the raw FormaJuridicaId; the same
            // pattern is used for actividad, condicionFiscal and tipoSujetoObligado further down.
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.FormaJuridicaId"), "Description", formaJuridica, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.FechaConstitucionSociedad"), "FechaConstitucionSociedad", supplier, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.FechaInscripcion"), "FechaInscripcion", supplier, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.NumeroInscripcion"), "NumeroInscripcion", supplier, DataType.String));
            // Empresa and Sucursal names are reached through the Person row's EmpresaTransId and
            // SucursalTransId, not through a Supplier column.
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.EmpresaTransId"), "Name", empresa, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.SucursalTransId"), "Name", sucursal, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.EsSujetoObligado"), "EsSujetoObligado", supplier, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.ActividadId"), "Description", actividad, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.CondicionFiscalId"), "Description", condicionFiscal, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.TipoSujetoObligadoId"), "Description", tipoSujetoObligado, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.FechaIngreso"), "FechaIngreso", supplier, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.RiskAssessmentIgr"), "RiskAssessmentIgr", supplier, DataType.String));
            segment.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Supplier.RiskAssessmentPonderacionTotal"), "RiskAssessmentPonderacionTotal", supplier, DataType.String));

            // Dynamic-form controls are appended after the fixed columns, reading from the
            // SerializedDynFormData column of Supplier, so their labels and values come last in
            // each result record.
            DynamicFormHelpers.AddControlsAsColumns(dynFormConfig, supplier, segment, "SerializedDynFormData");

            // Every join is an inner join, so a supplier with no matching row in any one of these
            // tables, for example an ActividadId with no Actividad entry, is left out of both the
            // count and the data.
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, person, new ColumnPredicate(new Column(null, "Id", person), ComparisonOperator.EqualsTo, new Column(null, "PersonId", supplier))));
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, formaJuridica, new ColumnPredicate(new Column(null, "Id", formaJuridica), ComparisonOperator.EqualsTo, new Column(null, "FormaJuridicaId", supplier))));
            // The ON clauses for empresa and sucursal refer to person columns, so these two
            // relations rely on the person join having been added before them.
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, empresa, new ColumnPredicate(new Column(null, "Id", empresa), ComparisonOperator.EqualsTo, new Column(null, "EmpresaTransId", person))));
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, sucursal, new ColumnPredicate(new Column(null, "Id", sucursal), ComparisonOperator.EqualsTo, new Column(null, "SucursalTransId", person))));
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, actividad, new ColumnPredicate(new Column(null, "Id", actividad), ComparisonOperator.EqualsTo, new Column(null, "ActividadId", supplier))));
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, condicionFiscal, new ColumnPredicate(new Column(null, "Id", condicionFiscal), ComparisonOperator.EqualsTo, new Column(null, "CondicionFiscalId", supplier))));
            segment.Statement.Relations.Add(new Relation(RelationType.InnerJoin, tipoSujetoObligado, new ColumnPredicate(new Column(null, "Id", tipoSujetoObligado), ComparisonOperator.EqualsTo, new Column(null, "TipoSujetoObligadoId", supplier))));

            // condition is the top-level WHERE group; conditionStack holds the groups that are
            // currently open. Each predicate is added to the innermost open group, or to condition
            // when none is open.
            var condition = new SearchCondition();
            var conditionStack = new Stack<SearchCondition>();
            for (var predicateIndex = 0; predicateIndex < rule.Predicates.Count; predicateIndex++)
            {
                var rulePredicate = rule.Predicates[predicateIndex];
                // Groups are matched by the predicate's Index value, not by its position in the
                // loop, and several groups may start on the same predicate.
                var startsPredicateGroupCount = rule.PrediateGroups.Count(x => x.Start == rulePredicate.Index);
                if (startsPredicateGroupCount > 0)
                {
                    for (var i = 0; i < startsPredicateGroupCount; i++)
                    {
                        // Only the outermost of the new groups carries the predicate's relation;
                        // inner ones are first in their parent and get None. Example: a predicate
                        // with relation OR that starts 2 groups pushes a group with OR, then one
                        // with None, and the predicate itself goes into the inner group.
                        conditionStack.Push(new SearchCondition((i==0) ? rulePredicate.Relation : RelationalOperator.None));
                    }
                }

                // EsPep is always compared as a Boolean equality on Supplier, whatever comparison
                // the rule holds.
                if ("EsPep".Equals(rulePredicate.ColumnName))
                {
                    var value = await this.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate);
                    // Only the exact string "False" gives false; any other value, including null,
                    // lowercase "false" or a Column, falls through to the true branch.
                    if ("False".Equals(value))
                    {
                        var pred = new ValuePredicate(rulePredicate.Relation,
                            new PredicateColumn(columnName: "EsPep", type: DataType.Boolean, databaseObject: supplier, parameterName: "Supplier_EsPep"),
                            ComparisonOperator.EqualsTo, false, true);
                        // The first predicate placed in any group or in the top-level condition
                        // has its relation reset to None, so no group begins with a dangling AND
                        // or OR; later predicates keep the rule's relation. The same placement is
                        // repeated in every branch below.
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                    else
                    {
                        var pred = new ValuePredicate(rulePredicate.Relation,
                            new PredicateColumn(columnName: "EsPep", type: DataType.Boolean, databaseObject: supplier, parameterName: "Supplier_EsPep"),
                            ComparisonOperator.EqualsTo, true, true);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                }
                else if ("EsSujetoObligado".Equals(rulePredicate.ColumnName))
                {
                    // EsSujetoObligado follows the same rule as EsPep: exact "False" maps to false
                    // and everything else maps to true, as a Boolean equality on Supplier.
                    var value = await this.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.String, rulePredicate);
                    if ("False".Equals(value))
                    {
                        var pred = new ValuePredicate(rulePredicate.Relation,
                            new PredicateColumn(columnName: "EsSujetoObligado", type: DataType.Boolean, databaseObject: supplier, parameterName: "Supplier_EsSujetoObligado"),
                            ComparisonOperator.EqualsTo, false, true);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }

                    }
                    else
                    {
                        var pred = new ValuePredicate(rulePredicate.Relation,
                            new PredicateColumn(columnName: "EsSujetoObligado", type: DataType.Boolean, databaseObject: supplier, parameterName: "Supplier_EsSujetoObligado"),
                            ComparisonOperator.EqualsTo, true, true);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }

                    }
                }
                else if ("DS.People.Supplier.FormaJuridicaId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // This rule column stands for the RiskLevel of the joined FormaJuridica row,
                    // so the predicate targets formaJuridica rather than Supplier and the value is
                    // fetched as an Integer.
                    var value = await this.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);
                    // A Column result means the rule compares against another column, so a
                    // ColumnPredicate is built with no parameter; the comparison comes from the
                    // rule via Utils.ToComparisonOperator.
                    if (value is Column)
                    {
                        var pred = new ColumnPredicate(rulePredicate.Relation,
                            new Column(name: null, columnName: "RiskLevel", type: DataType.Integer, databaseObject: formaJuridica),
                            Utils.ToComparisonOperator(rulePredicate.Comparison), (Column)value);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                    else
                    {
                        // A plain value is bound through the parameter named
                        // FormaJuridica_RiskLevel.
                        var pred = new ValuePredicate(rulePredicate.Relation,
                            new PredicateColumn(columnName: "RiskLevel", type: DataType.Integer, databaseObject: formaJuridica, parameterName: "FormaJuridica_RiskLevel"),
                            Utils.ToComparisonOperator(rulePredicate.Comparison), value, true);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                }
                else if ("DS.People.Supplier.ActividadId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // Same handling as the FormaJuridica branch, but the RiskLevel is read from
                    // the joined Actividad table.
                    var value = await this.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);
                    if (value is Column)
                    {
                        var pred = new ColumnPredicate(rulePredicate.Relation,
                            new Column(name: null, columnName: "RiskLevel", type: DataType.Integer, databaseObject: actividad),
                            Utils.ToComparisonOperator(rulePredicate.Comparison), (Column)value);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                    else
                    {
                        // Parameter name is used exactly as written, Acividad_RiskLevel.
                        var pred = new ValuePredicate(rulePredicate.Relation,
                            new PredicateColumn(columnName: "RiskLevel", type: DataType.Integer, databaseObject: actividad, parameterName: "Acividad_RiskLevel"),
                            Utils.ToComparisonOperator(rulePredicate.Comparison), value, true);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                }
                else if ("DS.People.Supplier.CondicionFiscalId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // Same handling again, with RiskLevel taken from the joined CondicionFiscal
                    // table.
                    var value = await this.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);
                    if (value is Column)
                    {
                        var pred = new ColumnPredicate(rulePredicate.Relation,
                            new Column(name: null, columnName: "RiskLevel", type: DataType.Integer, databaseObject: condicionFiscal),
                            Utils.ToComparisonOperator(rulePredicate.Comparison), (Column)value);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                    else
                    {
                        var pred = new ValuePredicate(rulePredicate.Relation,
                            new PredicateColumn(columnName: "RiskLevel", type: DataType.Integer, databaseObject: condicionFiscal, parameterName: "CondicionFiscal_RiskLevel"),
                            Utils.ToComparisonOperator(rulePredicate.Comparison), value, true);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                }
                else if ("DS.People.Supplier.TipoSujetoObligadoId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // Same handling again, with RiskLevel taken from the joined TipoSujetoObligado
                    // table.
                    var value = await this.GetValueForRulePredicateAsync(tenantId, personId, segment, DataType.Integer, rulePredicate);
                    if (value is Column)
                    {
                        var pred = new ColumnPredicate(rulePredicate.Relation,
                            new Column(name: null, columnName: "RiskLevel", type: DataType.Integer, databaseObject: tipoSujetoObligado),
                            Utils.ToComparisonOperator(rulePredicate.Comparison), (Column)value);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                    else
                    {
                        Predicate pred = new ValuePredicate(rulePredicate.Relation,
                            new PredicateColumn(columnName: "RiskLevel", type: DataType.Integer, databaseObject: tipoSujetoObligado, parameterName: "TipoSujetoObligado_RiskLevel"),
                            Utils.ToComparisonOperator(rulePredicate.Comparison), value, true);
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                }
                else
                {
                    // Any other column is first offered to the dynamic-form builder; a null result
                    // means the column is not a dynamic-form control and is treated as a plain
                    // Supplier column.
                    Predicate pred = (Predicate)this.BuildPredicateForDynamicFormColumn(dynFormConfig, rulePredicate, supplier, segment,
                            tenantId, personId, "SerializedDynFormData");
                    if (pred == null)
                    {
                        // First throws InvalidOperationException when the rule names a column that
                        // the data set does not define, and the column's own DataType decides how
                        // the value is fetched.
                        var col = dataSet.Columns.First(x => x.ColumnName == rulePredicate.ColumnName);
                        var value = await this.GetValueForRulePredicateAsync(tenantId, personId, segment, col.DataType, rulePredicate);
                        if (value is Column)
                        {
                            // The left side of the comparison is the Supplier column carrying the
                            // data set's ColumnName and DataType.
                            pred = new ColumnPredicate(rulePredicate.Relation,
                                new Column(name: null, columnName: col.ColumnName, type: col.DataType, databaseObject: supplier),
                                Utils.ToComparisonOperator(rulePredicate.Comparison), (Column)value);
                            if (conditionStack.TryPeek(out var peeked))
                            {
                                if (peeked.Predicates.Count == 0)
                                {
                                    pred.Relation = RelationalOperator.None;
                                }
                                peeked.Predicates.Add(pred);
                            }
                            else
                            {
                                if (condition.Predicates.Count == 0)
                                {
                                    pred.Relation = RelationalOperator.None;
                                }
                                condition.Predicates.Add(pred);
                            }
                        }
                        else
                        {
                            // The parameter name is built from the column name, so a rule on
                            // FechaIngreso binds Supplier_FechaIngreso.
                            pred = new ValuePredicate(rulePredicate.Relation,
                                new PredicateColumn(columnName: col.ColumnName, type: col.DataType, databaseObject: supplier, parameterName: "Supplier_" + col.ColumnName),
                                Utils.ToComparisonOperator(rulePredicate.Comparison), value, true);

                            if (conditionStack.TryPeek(out var peeked))
                            {
                                if (peeked.Predicates.Count == 0)
                                {
                                    pred.Relation = RelationalOperator.None;
                                }
                                peeked.Predicates.Add(pred);
                            }
                            else
                            {
                                if (condition.Predicates.Count == 0)
                                {
                                    pred.Relation = RelationalOperator.None;
                                }
                                condition.Predicates.Add(pred);
                            }
                        }
                    }
                    else
                    {
                        // A predicate from the dynamic-form builder is placed as-is, with only the
                        // first-in-group relation reset applied.
                        if (conditionStack.TryPeek(out var peeked))
                        {
                            if (peeked.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            peeked.Predicates.Add(pred);
                        }
                        else
                        {
                            if (condition.Predicates.Count == 0)
                            {
                                pred.Relation = RelationalOperator.None;
                            }
                            condition.Predicates.Add(pred);
                        }
                    }
                }
                
                // Groups close after the predicate is placed, so a group that starts and ends on
                // the same Index still contains that predicate.
                var endsSearchConditionCount = rule.PrediateGroups.Count(x => x.End == rulePredicate.Index);
                if (endsSearchConditionCount > 0)
                {
                    for (var i = 0; i < endsSearchConditionCount; i++)
                    {
                        // Pop throws InvalidOperationException if more groups end than have been
                        // opened at this point.
                        var popedCondition = conditionStack.Pop();
                        if (conditionStack.TryPeek(out var peekedCondition))
                        {
                            // A closed group nests inside the group still open below it, or joins
                            // the top-level condition. Example: groups [2,5] and [3,4] leave [3,4]
                            // inside [2,5] when predicate 4 is reached, and [2,5] inside condition
                            // when predicate 5 is reached.
                            peekedCondition.Predicates.Add(popedCondition);
                        }
                        else
                        {
                            condition.Predicates.Add(popedCondition);
                        }
                    }
                }
            }

            // An empty top-level group, as when the rule has no predicates, is not added, so
            // WhereConditions holds only real filters.
            if (condition.Predicates.Count > 0)
            {
                segment.Statement.WhereConditions.Add(condition);
            }

            // Unless the helper finds a column of information kind PersonId among the rule's
            // columns, the result is restricted to the given personId; the relation is None only
            // when nothing precedes it.
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                var rel = (segment.Statement.WhereConditions.Count == 0) ? RelationalOperator.None : RelationalOperator.AND;
                segment.Statement.WhereConditions.Add(new SearchCondition(rel, new ValuePredicate(new PredicateColumn("PersonId", DataType.Long, supplier, "Supplier_PersonId"),
                        ComparisonOperator.EqualsTo, personId, true)));
            }
            // The tenant filter is added on every path and joined with AND whenever another
            // condition comes before it, so a rule with no predicates is still scoped to one
            // tenant.
            var relTenantCol = (segment.Statement.WhereConditions.Count == 0) ? RelationalOperator.None : RelationalOperator.AND;
            segment.Statement.WhereConditions.Add(new SearchCondition(relTenantCol, new ValuePredicate(new PredicateColumn("TenantId", DataType.Integer, supplier, "Supplier_TenantId"),
                    ComparisonOperator.EqualsTo, tenantId, true)));
                    
            return segment;
        }
        
        #endregion Rule Building - PeopleSupplier

        #region Rule Execution - PeopleSupplier

        /// <summary>
        /// Runs one rule against the People.Supplier data set and returns a RuleResult with its
        /// labels, its count, its match flag and, when the count is above zero, one record per
        /// matching row.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_PeopleSupplierAsync(int? tenantId, long personId, Rule rule)
        {
            // This source string is attached to both wrapped exceptions below.
            var wsExceptionSrc = GetType().FullName + ".ExecuteRule_PeopleSupplierAsync";
            // The repository feeds InitializeDS_PeopleSupplier, and the data set it builds
            // supplies the column types that predicates on plain Supplier columns rely on.
            Repository repo = await this.GetRepositoryAsync(tenantId, "People.Supplier", true);
            DataSet dataSet = this.InitializeDS_PeopleSupplier(tenantId.Value, repo);
            RuleResult result = new RuleResult() { InfoServiceName = rule.InfoServiceName, DataSetName = rule.DataSetName, DataSetDisplayName = rule.DataSetDisplayName };

            var segment = await this.BuildForRule_PeopleSupplierAsync(dataSet, tenantId, personId, rule);
            // Labels skip the Id column and follow the statement's column order, the same order
            // used for each record's values below, so label i describes value i.
            foreach (var col in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
            {
                result.ColumnLabels.Add(col.Name);
            }
            // Only the SegmentService calls are wrapped; failures while building the segment
            // propagate unwrapped.
            try
            {
                result.Count = SegmentService.CountSegmentedData(tenantId, segment, true);
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.People.Supplier"), wsExceptionSrc, ex);
            }
            // IsMatch is derived from the rule and the count alone, before any row is read.
            result.IsMatch = SegmentedInfoServiceBase.ComputeIsMatch(rule, result.Count);
            // With a zero count the data query is skipped entirely and Records stays as RuleResult
            // created it.
            if (result.Count > 0)
            {
                try
                {
                    var segmentData = SegmentService.GetSegmentedData(tenantId, segment, true);
                    foreach (var seg in segmentData)
                    {
                        // Each record is keyed by the row's Id converted to a string.
                        var resultRcord = new RuleResultRecord(Convert.ToString(seg["Id"]));
                        foreach (var col in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                        {
                            // Values are looked up by each column's Name; the several selected
                            // columns whose ColumnName is Name or Description differ only in Name
                            // and table.
                            resultRcord.Columns.Add(ConvertToString(seg[col.Name]));
                        }
                        result.Records.Add(resultRcord);
                    }
                }
                catch (Exception ex)
                {
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.People.Supplier"), wsExceptionSrc, ex);
                }
            }
            return result;
        }

        #endregion Rule Execution - PeopleSupplier

        #region GetSegmentedData - Risk Assessment - PeopleSupplier

        /// <summary>
        /// Builds the risk-assessment segment for entityId and returns its rows, wrapping any
        /// SegmentService failure with the GetSegmentedData message and this method's name.
        /// </summary>
        private IEnumerable<IDataModel> GetRiskAssessmentSegmentedData_PeopleSupplier(int? tenantId, object entityId)
        {
            var segment = BuildForRiskAssessment_PeopleSupplier(tenantId, entityId);
            try
            {
                var data = SegmentService.GetSegmentedData(tenantId, segment, true);
                return data;
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.People.Supplier"), GetType().FullName + $".{nameof(GetRiskAssessmentSegmentedData_PeopleSupplier)}", ex);
            }
        }

        /// <summary>
        /// Builds its own copy of the same risk-assessment segment and returns only the row count,
        /// so callers wanting both the count and the rows cause the segment to be built twice.
        /// </summary>
        private int GetRiskAssessmentSegmentedDataCount_PeopleSupplier(int? tenantId, object entityId)
        {
            var segment = BuildForRiskAssessment_PeopleSupplier(tenantId, entityId);
            try
            {
                var data = SegmentService.CountSegmentedData(tenantId, segment, true);
                return data;
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.People.Supplier"),
                    GetType().FullName + $".{nameof(GetRiskAssessmentSegmentedDataCount_PeopleSupplier)}", ex);
            }
        }

        #endregion GetSegmentedData - Risk Assessment - PeopleSupplier
    }
}
