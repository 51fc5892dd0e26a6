/*
 * Builds one test row in a data set from a rule's condition tree, writes it to the database and
 * returns the resulting segment. The method walks the tree twice down its left-hand chain, using
 * one shared stack and the nodes' IsEvaluated flags. The first walk fills the row's empty column
 * from the first leaf's value, and the second copies the row's value back onto that leaf. The
 * row's values then become parameters of an insert statement built by the segmented repository,
 * which runs inside a transaction scope before the segment is read back for the tenant, the
 * service's Id and the person.
 */
using Abp.Dependency;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Segmentation;
using DatabaseObject = Peltafen.Compliance.SosModule.Segmentation.DatabaseObject;
using SearchCondition = Peltafen.Compliance.SosModule.Segmentation.SearchCondition;
using Segment = Peltafen.Compliance.SosModule.Segmentation.Segment;
namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <param name="dataSet">The data set in which the test row is created.</param>
        /// <param name="tenantId">The identifier of the tenant for which the test data is intended.</param>
        /// <param name="rule">The rule to be applied to the segmented data. This parameter cannot be null.</param>
        /// <param name="personId">The identifier of the person for whom the test data is being created.</param>
        public async Task<Segment> CreateFirstSegmentToTestForTenant(Data.InfoServices.DataSet dataSet, int? tenantId, Rule rule, long personId)
        {
            // Both the repository and the context stay alive until the method returns, and the
            // repository is needed only for the final lookup.
            using var _repository = CommandRepository();
            using var context = ContextFactory.CreateDbContext();

            await dataSet.Fetch(context, tenantId);

            var newRowForTest = dataSet.NewRow(context, tenantId);

            SearchCondition searchCondition = rule.Condition.Condition;
            // Holds the non-leaf nodes passed on the way down. It is not cleared between the two
            // walks, so the second walk starts with the first walk's nodes still on it.
            Stack<SearchCondition> ThreadStackCondition = new();
            DatabaseObject leftDO, rightDO, left_leftDO, right_leftDO;

            #region loadNewRow
            while (searchCondition != null)
            {
                // A node already marked as evaluated has its flag reset and is replaced by the
                // node on top of the stack. In this walk the pop has no count check, unlike in the
                // second walk.
                if (searchCondition.IsEvaluated)
                {
                    searchCondition.IsEvaluated = false;
                    searchCondition = ThreadStackCondition.Pop();
                }
                if (searchCondition.OperatorType != SearchCondition.Operator_Type.Leaf)
                {
                    //expression
                    ThreadStackCondition.Push(searchCondition);

                    // Only Expression nodes step into LeftCondition, so the walk follows the
                    // leftmost chain and never visits right-hand conditions.
                    if (searchCondition.OperatorType == SearchCondition.Operator_Type.Expression)
                    {
                        searchCondition.IsEvaluated = true;
                        searchCondition = searchCondition.LeftCondition;
                    }
                }
                else
                {
                    searchCondition.IsEvaluated = true;
                    leftDO = searchCondition.LeftDatabaseObject;
                    rightDO = searchCondition.RightDatabaseObject;

                    //rightDO is value, leftDO is a column;
                    if (string.IsNullOrEmpty(newRowForTest[leftDO.ColumnName].ToString()))
                    {
                        newRowForTest.Value[leftDO.ColumnName] = SearchQueryCompileUtility.AddQuestionMarksForSQLReadyStringValue(rightDO.Value);
                    }

                    // Clearing the node ends the loop once a leaf has been handled.
                    searchCondition = null;
                }
            }

            #endregion loadNewRow

            // Second walk over the same tree, reaching the same leaf; the stack is reused from the
            // first pass.
            searchCondition = rule.Condition.Condition;
            while (searchCondition != null)
            {
                // For a root Expression E over a leaf L: E is still flagged from the first walk,
                // so it is reset, popped, pushed again and flagged. L's leftover flag is then
                // reset, E is popped and pushed once more, and on the next step L is handled.
                if (searchCondition.IsEvaluated)
                {
                    searchCondition.IsEvaluated = false;
                    if (ThreadStackCondition.Count > 0)
                        searchCondition = ThreadStackCondition.Pop();
                }
                if (searchCondition.OperatorType != SearchCondition.Operator_Type.Leaf)
                {
                    //expression
                    ThreadStackCondition.Push(searchCondition);

                    if (searchCondition.OperatorType == SearchCondition.Operator_Type.Expression)
                    {
                        searchCondition.IsEvaluated = true;
                        searchCondition = searchCondition.LeftCondition;
                    }
                }
                else
                {
                    //leftDO is a column, rightDO is value, as in the first pass;
                    searchCondition.IsEvaluated = true;
                    left_leftDO = searchCondition.LeftDatabaseObject;

                    right_leftDO = searchCondition.RightDatabaseObject;

                    if (string.IsNullOrEmpty(newRowForTest[left_leftDO.ColumnName].ToString()))
                    {
                        newRowForTest.Value[left_leftDO.ColumnName] = SearchQueryCompileUtility.AddQuestionMarksForSQLReadyStringValue(right_leftDO.Value);
                    }
                    else
                    {
                        // After the first walk this column normally holds the converted value, so
                        // this branch usually runs and the leaf's right-hand Value takes the row's
                        // stored string.
                        right_leftDO.Value = newRowForTest[left_leftDO.ColumnName].ToString();
                    }

                    searchCondition = null;
                }

            }


            //Make sql statement so it can be written to database
            string stringSql = "";
            List<object> para = new();
            // The returned string is the statement executed below, and Id is the same service
            // member that the final lookup uses.
            var sqlString = SosSegmentedRepository.AddRowToDataSet(Id, stringSql, sqlOut: out stringSql);
            if (!string.IsNullOrWhiteSpace(sqlString))
            {
                // With blank SQL the parameter list stays empty.
                para = CreateQuestionMarkObjectFromSQL(newRowForTest.Value);
            }

            using var scope = CommandRepositoryWithTransactionScope();
            var command = sqlString;
            await context.Database.ExecuteSqlRawAsync(command, para);
            // If the statement throws, Complete is never reached and the scope is disposed without
            // completing.
            scope.Complete();


            Segment ret = null;
            ret = await _repository.GetMyOrderBySegmentID(tenantId, Id, personId);
            return ret;
        }
    }
}
