/*
 * Builds the query Segment used to test a compliance Rule against the People.Customer record of
 * one person. The method first lays out a SelectStatement over Customer, with Person and ten
 * lookup tables joined in and the tenant's dynamic form controls added as extra columns. It then
 * walks the rule's predicates in order, turns each into a Predicate, and nests them into
 * SearchConditions following the rule's predicate groups. Each comparison value comes from
 * GetValueForRulePredicateAsync, which may return a Column or a plain value. Finally the query is
 * scoped to the tenant and, unless the rule already covers it, to the person.
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService : SegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// The statement is assembled in four phases: columns, joins, the rule's where tree, then
        /// the person and tenant filters. The dynamic form configuration loaded first is used
        /// twice, once to add form columns and once to build predicates for form fields. Predicates
        /// are read in list order, and their Index values are matched against the group Start and
        /// End marks. The returned Segment is named after the DataSet passed in.
        /// </summary>
        private async Task<Segment> BuildForRule_PeopleCustomerAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            // The same configuration object is later passed to BuildPredicateForDynamicFormColumn,
            // so columns and predicates for form fields come from one definition.
            var dynFormConfig = GetDynamicFormConfig(tenantId, "People.Customer");

            // Customer is the FROM object of the statement. Every join below hangs off Customer,
            // or off Person for the company and branch lookups.
            var customer = new DatabaseObject("People", "Customer");
            var person = new DatabaseObject("People", "Person");

            // These lookup objects serve both as sources of display columns and as join targets.
            // Their RiskLevel columns are what the special rule columns further down compare
            // against. The three-part names refer to Descriptive tables, given by the third
            // argument exactly as it is written.
            var empresa = new DatabaseObject("Commons", "Empresa");
            var sucursal = new DatabaseObject("Commons", "Sucursal");
            var sexo = new DatabaseObject("Commons", "Descriptive", "Sexo");
            var ocupacion = new DatabaseObject("Commons", "Descriptive", "Ocupacion");
            var actividad = new DatabaseObject("Commons", "Descriptive", "Actividad");
            var condicionFiscal = new DatabaseObject("Commons", "Descriptive", "CondicionFiscal");
            var condicionLaboral = new DatabaseObject("Commons", "Descriptive", "CondicionLaboral");
            var formaJuridica = new DatabaseObject("Commons", "Descriptive", "FormaJuridca");
            var canalOperacion = new DatabaseObject("Commons", "Descriptive", "CanalOperacion");
            var perfilInversor = new DatabaseObject("Commons", "Descriptive", "PerfilInversor");

            // ds is the object returned. Its Statement collects columns, relations and where
            // conditions in place as the method goes on.
            var ds = new Segment()
            {
                Name = dataSet.Name,
                Statement = new SelectStatement(customer)
            };

            #region Select statement

            // Id is the only column added without a localized label.
            ds.Statement.Columns.Add(new Column("Id"));
            // Labels come from L with resource keys. Name and Identification are read from the
            // joined Person row, not from Customer.
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.Name"), "Name", person, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.Identification"), "Identification", person, DataType.String, false));
            // Columns built with a null object carry no joined table, unlike the lookup columns,
            // which name their joined object.
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.FechaNacimiento"), "FechaNacimiento", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.LugarNacimiento"), "LugarNacimiento", null, DataType.String, false));
            // For each lookup, the column selected is the lookup's Description (or Name for
            // company and branch), so the result shows readable text instead of the stored foreign
            // key. Several selected columns share the name Description and differ only in their
            // joined object.
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.SexoId"), "Description", sexo, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.EsPep"), "EsPep", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.OcupacionId"), "Description", ocupacion, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.CondicionLaboralId"), "Description", condicionLaboral, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.FormaJuridicaId"), "Description", formaJuridica, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.FechaConstitucionSociedad"), "FechaConstitucionSociedad", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.FechaInscripcion"), "FechaInscripcion", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.NumeroInscripcion"), "NumeroInscripcion", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.EmpresaTransId"), "Name", empresa, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Person.SucursalTransId"), "Name", sucursal, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.Email1"), "Email1", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.Email2"), "Email2", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.Phone1"), "Phone1", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.Phone2"), "Phone2", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.EsSujetoObligado"), "EsSujetoObligado", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.ActividadId"), "Description", actividad, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.CondicionFiscalId"), "Description", condicionFiscal, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.FechaIngreso"), "FechaIngreso", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.CanalOperacionId"), "Description", canalOperacion, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.PerfilInversorId"), "Description", perfilInversor, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.PerfilTransaccional"), "PerfilTransaccional", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.PerfilDocumental"), "PerfilDocumental", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.RiskAssessmentIgr"), "RiskAssessmentIgr", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.RiskAssessmentPonderacionTotal"), "RiskAssessmentPonderacionTotal", null, DataType.String, false));
            ds.Statement.Columns.Add(new Column(L("App.PeopleModule.Repos.Customer.KYC"), "VencimientoKYC", null, DataType.String, false));

            // Appends one column per control in the dynamic form configuration, read from the
            // SerializedDynFormData column of Customer. The false flag means the control label is
            // not used as the column alias.
            DynamicFormHelpers.AddControlsAsColumns(dynFormConfig, customer, ds, "SerializedDynFormData", useControlLabelAsColumnAlias: false);


            // Every join here is INNER, so a customer whose Person row or any of the ten lookup
            // rows is missing drops out of the result entirely.
            var customer_person = new Relation(RelationType.INNER, person,
                    new ColumnPredicate(new Column(null, "Id", person), ComparisonOperator.EQUALS, new Column(null, "PersonId", customer))
                );
            ds.Statement.Relations.Add(customer_person);

            var customer_sexo = new Relation(RelationType.INNER, sexo,
                    new ColumnPredicate(new Column(null, "Id", sexo), ComparisonOperator.EQUALS, new Column(null, "SexoId", customer))
                );
            ds.Statement.Relations.Add(customer_sexo);

            var customer_ocupacion = new Relation(RelationType.INNER, ocupacion,
                    new ColumnPredicate(new Column(null, "Id", ocupacion), ComparisonOperator.EQUALS, new Column(null, "OcupacionId", customer))
                );
            ds.Statement.Relations.Add(customer_ocupacion);

            var customer_condicionLaboral = new Relation(RelationType.INNER, condicionLaboral,
                    new ColumnPredicate(new Column(null, "Id", condicionLaboral), ComparisonOperator.EQUALS, new Column(null, "CondicionLaboralId", customer))
                );
            ds.Statement.Relations.Add(customer_condicionLaboral);

            var customer_formaJuridica = new Relation(RelationType.INNER, formaJuridica,
                    new ColumnPredicate(new Column(null, "Id", formaJuridica), ComparisonOperator.EQUALS, new Column(null, "FormaJuridicaId", customer))
                );
            ds.Statement.Relations.Add(customer_formaJuridica);

            // Company and branch are joined through the Person row (EmpresaTransId,
            // SucursalTransId), not through Customer, so the Person join is needed for these two
            // to resolve.
            var person_empresa = new Relation(RelationType.INNER, empresa,
                    new ColumnPredicate(new Column(null, "Id", empresa), ComparisonOperator.EQUALS, new Column(null, "EmpresaTransId", person))
                );
            ds.Statement.Relations.Add(person_empresa);

            var person_sucursal = new Relation(RelationType.INNER, sucursal,
                    new ColumnPredicate(new Column(null, "Id", sucursal), ComparisonOperator.EQUALS, new Column(null, "SucursalTransId", person))
                );
            ds.Statement.Relations.Add(person_sucursal);

            var customer_actividad = new Relation(RelationType.INNER, actividad,
                    new ColumnPredicate(new Column(null, "Id", actividad), ComparisonOperator.EQUALS, new Column(null, "ActividadId", customer))
                );
            ds.Statement.Relations.Add(customer_actividad);

            var customer_condicionFiscal = new Relation(RelationType.INNER, condicionFiscal,
                    new ColumnPredicate(new Column(null, "Id", condicionFiscal), ComparisonOperator.EQUALS, new Column(null, "CondicionFiscalId", customer))
                );
            ds.Statement.Relations.Add(customer_condicionFiscal);

            var customer_canalOperacion = new Relation(RelationType.INNER, canalOperacion,
                    new ColumnPredicate(new Column(null, "Id", canalOperacion), ComparisonOperator.EQUALS, new Column(null, "CanalOperacionId", customer))
                );
            ds.Statement.Relations.Add(customer_canalOperacion);

            var customer_perfilInversor = new Relation(RelationType.INNER, perfilInversor,
                    new ColumnPredicate(new Column(null, "Id", perfilInversor), ComparisonOperator.EQUALS, new Column(null, "PerfilInversorId", customer))
                );
            ds.Statement.Relations.Add(customer_perfilInversor);

            #endregion
            // condition is the root of the where tree. Predicates outside any group, and groups
            // closed at the outermost level, are attached here.
            var condition = new SearchCondition();
            // Open groups live on this stack, and the top is the group currently receiving
            // predicates. A group is attached to its parent (the next group down, or the root)
            // only when it is popped at its End index.
            var conditionStack = new Stack<SearchCondition>();

            // Example with three predicates of Index 0, 1 and 2, relations NONE, AND and OR, and
            // one group Start=1 End=2. At 0 the predicate goes to the root. At 1 a group with
            // relation AND is pushed and the predicate enters it. At 2 the predicate joins the
            // group with OR, then the group is popped into the root, giving p0 AND (p1 OR p2).
            for (var i = 0; i < rule.Predicates.Count; i++)
            {
                var rulePredicate = rule.Predicates[i];

                // Groups are matched on the predicate's own Index, not on the loop counter i.
                // Several groups may start at the same predicate, which gives nested parentheses.
                var groupStartCount = rule.PrediateGroups.Count(x => x.Start == rulePredicate.Index);
                if (groupStartCount > 0)
                {
                    // Only the outermost of the groups opened here takes the predicate's relation
                    // to its parent. Inner ones get NONE because each is the first item inside the
                    // group that encloses it. Example: two groups starting at Index 3 push an
                    // outer group with relation AND and an inner one with NONE, and the predicate
                    // enters the inner group.
                    for (var j = 0; j < groupStartCount; j++) conditionStack.Push(new SearchCondition(j == 0 ? rulePredicate.Relation : RelationalOperator.NONE));
                }

                // Each branch below assigns predicate. The dynamic form branch may leave it null
                // and then falls back to a plain Customer column.
                Predicate predicate;

                #region As specieal columns

                // EsPep is always compared with EQUALS against a boolean, whatever comparison the
                // rule states. Only the exact, case-sensitive text "False" yields false. Any other
                // value, null included, yields true.
                if ("EsPep".Equals(rulePredicate.ColumnName))
                {
                    // The value is requested as a string so it can be matched against the text
                    // "False", even though the column is built as Boolean below.
                    var valor = await GetValueForRulePredicateAsync(tenantId, personId, ds, DataType.String, rulePredicate);

                    if ("False".Equals(valor))
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("EsPep", DataType.Boolean, customer, $"Customer_EsPep"),
                                                ComparisonOperator.EQUALS,
                                                false, true);
                    } else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("EsPep", DataType.Boolean, customer, $"Customer_EsPep"),
                                                ComparisonOperator.EQUALS,
                                                true, true);
                    }
                }
                else if ("EsSujetoObligado".Equals(rulePredicate.ColumnName))
                {
                    // Handled the same way as EsPep: EQUALS only, and true unless the resolved
                    // value is exactly "False".
                    var valor = await GetValueForRulePredicateAsync(tenantId, personId, ds, DataType.String, rulePredicate);

                    if ("False".Equals(valor))
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("EsSujetoObligado", DataType.Boolean, customer, $"Customer_EsSujetoObligado"),
                                                ComparisonOperator.EQUALS,
                                                false, true);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("EsSujetoObligado", DataType.Boolean, customer, $"Customer_EsSujetoObligado"),
                                                ComparisonOperator.EQUALS,
                                                true, true);
                    }
                }
                else if ("DS.People.Customer.OcupacionId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // The resolved value is either a Column, which gives a column-to-column
                    // comparison, or a plain integer value, which gives a comparison against that
                    // value. The comparison operator comes from the rule through
                    // Utils.ToComparisonOperator.
                    var valor = await GetValueForRulePredicateAsync(tenantId, personId, ds, DataType.Integer, rulePredicate);

                    if (valor is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                                                new Column(null, "RiskLevel", ocupacion, DataType.Integer),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                (Column)valor);
                    }
                    else
                    {
                        // The alias follows the pattern Object_Column, here Ocupacion_RiskLevel,
                        // as in every other ValuePredicate in this method.
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("RiskLevel", DataType.Integer, ocupacion, $"Ocupacion_RiskLevel"),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                valor, true);
                    }
                } 
                else if ("DS.People.Customer.CondicionLaboralId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // Same scheme as the occupation risk level, but against the CondicionLaboral
                    // lookup.
                    var valor = await GetValueForRulePredicateAsync(tenantId, personId, ds, DataType.Integer, rulePredicate);

                    if (valor is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                                                new Column(null, "RiskLevel", condicionLaboral, DataType.Integer),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                (Column)valor);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("RiskLevel", DataType.Integer, condicionLaboral, $"CondicionLaboral_RiskLevel"),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                valor, true);
                    }
                }
                else if ("DS.People.Customer.FormaJuridicaId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // Same scheme against the FormaJuridica lookup, with the alias
                    // FormaJuridica_RiskLevel.
                    var valor = await GetValueForRulePredicateAsync(tenantId, personId, ds, DataType.Integer, rulePredicate);

                    if (valor is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                                                new Column(null, "RiskLevel", formaJuridica, DataType.Integer),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                (Column)valor);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("RiskLevel", DataType.Integer, formaJuridica, $"FormaJuridica_RiskLevel"),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                valor, true);
                    }
                }
                else if ("DS.People.Customer.ActividadId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // Same scheme against the Actividad lookup.
                    var valor = await GetValueForRulePredicateAsync(tenantId, personId, ds, DataType.Integer, rulePredicate);

                    if (valor is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                                                new Column(null, "RiskLevel", actividad, DataType.Integer),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                (Column)valor);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("RiskLevel", DataType.Integer, actividad, $"Actividad_RiskLevel"),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                valor, true);
                    }
                }
                else if ("DS.People.Customer.CondicionFiscalId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // Same scheme against the CondicionFiscal lookup.
                    var valor = await GetValueForRulePredicateAsync(tenantId, personId, ds, DataType.Integer, rulePredicate);

                    if (valor is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                                                new Column(null, "RiskLevel", condicionFiscal, DataType.Integer),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                (Column)valor);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("RiskLevel", DataType.Integer, condicionFiscal, $"CondicionFiscal_RiskLevel"),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                valor, true);
                    }
                }
                else if ("DS.People.Customer.CanalOperacionId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // Same scheme against the CanalOperacion lookup.
                    var valor = await GetValueForRulePredicateAsync(tenantId, personId, ds, DataType.Integer, rulePredicate);

                    if (valor is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                                                new Column(null, "RiskLevel", canalOperacion, DataType.Integer),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                (Column)valor);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("RiskLevel", DataType.Integer, canalOperacion, $"CanalOperacion_RiskLevel"),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                valor, true);
                    }
                }
                else if ("DS.People.Customer.PerfilInversorId.RiskLevel".Equals(rulePredicate.ColumnName))
                {
                    // Same scheme against the PerfilInversor lookup. Sexo, Empresa and Sucursal
                    // have no RiskLevel branch, so their RiskLevel names fall through to the
                    // branch below.
                    var valor = await GetValueForRulePredicateAsync(tenantId, personId, ds, DataType.Integer, rulePredicate);

                    if (valor is Column)
                    {
                        predicate = new ColumnPredicate(rulePredicate.Relation,
                                                new Column(null, "RiskLevel", perfilInversor, DataType.Integer),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                (Column)valor);
                    }
                    else
                    {
                        predicate = new ValuePredicate(rulePredicate.Relation,
                                                new PredicateColumn("RiskLevel", DataType.Integer, perfilInversor, $"PerfilInversor_RiskLevel"),
                                                Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                valor, true);
                    }
                }

                #endregion

                #region Normal columns / Dynamic Forms columns


                else
                {
                    {
                        
                        // Tried first for every other column. It returns null when the column is
                        // not a dynamic form field, and the result is cast to Predicate.
                        predicate = (Predicate)BuildPredicateForDynamicFormColumn(dynFormConfig, rulePredicate, customer, ds, tenantId, personId, "SerializedDynFormData");

                        if (predicate == null)
                        {
                            // First throws InvalidOperationException when the DataSet has no
                            // column with this name, so every plain rule column must be declared
                            // on the DataSet. The column's declared DataType decides how the value
                            // is fetched and compared.
                            var col = dataSet.Columns.First(x => x.ColumnName == rulePredicate.ColumnName);
                            var valor = await GetValueForRulePredicateAsync(tenantId, personId, ds, col.DataType, rulePredicate);

                            if (valor is Column)
                            {
                                // The fallback always compares against Customer itself, using the
                                // rule's column name directly, with the alias Customer_ColumnName.
                                predicate = new ColumnPredicate(rulePredicate.Relation, new Column(null, col.ColumnName, customer, col.DataType), Utils.ToComparisonOperator(rulePredicate.Comparison), (Column)valor);
                            }
                            else
                            {
                                predicate = new ValuePredicate(rulePredicate.Relation,
                                                            new PredicateColumn(col.ColumnName, col.DataType, customer, $"Customer_{col.ColumnName}"),
                                                               Utils.ToComparisonOperator(rulePredicate.Comparison),
                                                               valor,
                                                               true);
                            }
                        }
                    }
                        
                }

                #endregion

                // The finished predicate goes into the innermost open group, or into the root when
                // no group is open.
                if(conditionStack.TryPeek(out SearchCondition cond_))
                {
                    // The first item of a group or of the root gets NONE, so no leading AND or OR
                    // is emitted. Its original relation is carried by the group's own relation,
                    // set when the group was pushed.
                    if(cond_.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.NONE;
                    }
                    cond_.Predicates.Add(predicate);
                }
                else
                {
                    if (condition.Predicates.Count == 0)
                    {
                        predicate.Relation = RelationalOperator.NONE;
                    }
                    condition.Predicates.Add(predicate);
                }

                ///Group close
                groupStartCount = rule.PrediateGroups.Count(x => x.End == rulePredicate.Index);
                // Groups ending at this Index are closed innermost first, matching the order in
                // which they were pushed.
                if (groupStartCount > 0)
                {
                    for(int j = 0; j < groupStartCount;j++)
                    {
                        // An End with no open group makes Pop throw InvalidOperationException.
                        var cond = conditionStack.Pop();
                        // A closed group becomes one item of its parent group, or of the root once
                        // no group is left open.
                        if (conditionStack.TryPeek(out cond_))
                        {
                            cond_.Predicates.Add(cond);
                        } else
                        {
                            condition.Predicates.Add(cond);
                        }
                    }
                }
            }

            // An empty root is not added, so a rule with no predicates leaves the where list empty
            // until the filters below are added.
            if (condition.Predicates.Count > 0)
            {
                ds.Statement.WhereConditions.Add(condition);
            }

            // When the check returns false, a Customer.PersonId = personId filter is appended, so
            // the rule is evaluated only for the given person.
            if (!DoesRuleHasColumnOfInformationKind(dataSet, "PersonId", rule))
            {
                // The relation is NONE only when this is the first where condition, and AND
                // otherwise. This keeps the joined where clause from starting with an operator.
                RelationalOperator op = ds.Statement.WhereConditions.Count == 0 ? RelationalOperator.NONE : RelationalOperator.AND;
                ds.Statement.WhereConditions.Add(
                    new SearchCondition(op,
                        new ValuePredicate(
                            new PredicateColumn("PersonId", DataType.BigInt, customer, $"Customer_PersonId"),
                                       ComparisonOperator.EQUALS,
                                       personId,
                                       true))
                    );
            }

            {
                // The tenant filter is added unconditionally and always last. It is joined with
                // AND unless it is the only where condition.
                RelationalOperator op = ds.Statement.WhereConditions.Count == 0 ? RelationalOperator.NONE : RelationalOperator.AND;
                ds.Statement.WhereConditions.Add(
                    new SearchCondition(op,
                        new ValuePredicate(
                            new PredicateColumn("TenantId", DataType.Integer, customer, $"Customer_TenantId"),
                                       ComparisonOperator.EQUALS,
                                       tenantId,
                                       true))
                    );
            }

            // The Segment is only built here, not run; no query is executed in this method other
            // than what GetValueForRulePredicateAsync and the helpers do.
            return ds;
        }
    }
}
