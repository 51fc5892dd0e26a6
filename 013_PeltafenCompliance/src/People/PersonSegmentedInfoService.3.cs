using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Abp;
using Abp.Extensions;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.People
{
    public partial class PersonSegmentedInfoService
    {
        /// <summary>
        /// Runs one rule against the customer data set for one person. It counts the matches, sets
        /// IsMatch from that count, and loads the matching rows only when the count is above zero.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_PeopleCustomerAsync(
            int? tenantId,
            long personId,
            Peltafen.Compliance.Data.Rules.Rule rule)
        {
            var method = GetType().FullName + "." + nameof(ExecuteRule_PeopleCustomerAsync);

            var repo = await GetRepositoryAsync(tenantId, "People.Customer.Output", writable: true);
            var dataSet = InitializeDS_PeopleCustomer(tenantId.Value, repo);
            var ruleResult = new RuleResult()
            {
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName,
            };

            var segment = await BuildForRule_PeopleCustomerAsync(dataSet, tenantId, personId, rule);
            // Id is left out of the labels so that ColumnLabels lines up, position by position,
            // with the Columns list of each record built below.
            foreach (var col in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
            {
                ruleResult.ColumnLabels.Add(col.Name);
            }

            try
            {
                ruleResult.Count = SegmentService.CountSegmentedData(tenantId, segment, writable: true);
            }
            catch (Exception e)
            {
                throw new PeltafenComplianceException(
                    base.LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.People.Customer"),
                    method,
                    e
                );
            }

            // IsMatch depends only on the count and is set before any rows are read, so a rule
            // with zero matches still gets a verdict and an empty record list.
            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);

            // With a zero count the second query is skipped entirely.
            if (ruleResult.Count > 0)
            {
                try
                {
                    foreach (var result in SegmentService.GetSegmentedData(tenantId, segment, writable: true))
                    {
                        // Id becomes the record key instead of a column, which keeps the record
                        // columns in step with the labels.
                        var ruleResultRecord = new RuleResultRecord(Convert.ToString(result["Id"]));

                        foreach (var col in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                        {
                            // Cells are read by the column's Name, the same key used for the
                            // labels, so each value sits under its own label.
                            ruleResultRecord.Columns.Add(ConvertToString(result[col.Name]));
                        }

                        ruleResult.Records.Add(ruleResultRecord);
                    }
                }
                catch (Exception e)
                {
                    throw new PeltafenComplianceException(
                        base.LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.People.Customer"), 
                        method,
                        e
                    );
                }
            }

            return ruleResult;
        }

        /// <summary>
        /// Builds pick-list options for a customer column. It loads customer rows through the
        /// default table filter, then joins them in memory with every entity of the table behind
        /// the requested column.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_PeopleCustomerAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            // First we are going to load distinct values from segmented data based on the first column to display and the default table column filter
            var segment = new Segment(true)
            {
                Statement = new SelectStatement(DontUseAsCase.Customer())
            };

            segment.Statement.Columns.Add(DontUseAsCase.Customer_Id());
            segment.Statement.Columns.Add(DontUseAsCase.Customer_PersonId());
            segment.Statement.Columns.Add(new Column(nameof(Data.Entities.Customer.Descriptive)));

            foreach (var item in Defaults.Filters.Customer.DefaultTableFilter)
            {
                segment.Statement.WhereConditions.Add(item);
            }

            // Id and PersonId are unboxed straight to long, so these segment columns must come
            // back as 64-bit integers or the cast throws.
            var segmentedData = await SegmentService.GetSegmentedDataAsync(tenantId, segment,
                (_) => _.Select(x => new
                {
                    Id = (long)x[SegmentPropertyName_DontUseAs.Customer_Id],
                    PersonId = (long)x[SegmentPropertyName_DontUseAs.Customer_PersonId],
                    Description = L((string)x[nameof(Data.Entities.Customer.Descriptive)])
                })
            );

            var dataSet = InitializeDS_PeopleCustomer();
            // Only the first table mapped to the column is used, even if the column maps to
            // several.
            var table = dataSet.GetDTColumnsFor(dataSetColumn.ColumnName)[0].TableName;

            var repo = await GetRepositoryAsync(tenantId, writable: false);
            // The entity type is known only at run time, so GetAllList is called by reflection
            // with that type, and the whole table is loaded before the join.
            var objs = (IEnumerable<dynamic>)repo
                .GetType()
                .GetMethod(nameof(Repository.GetAllList))
                .MakeGenericMethod(dataSet.Tables[table].Type)
            .Invoke(repo, new object[] { });

            var result = new List<NameValue>();

            // Columns whose name ends in PersonId get the person's "first last" name as label and
            // the PersonId as value. All other columns get the Descriptive text and the entity Id.
            if (dataSetColumn.ColumnName.EndsWith("PersonId"))
            {
                var idPersonIdMap = from so in segmentedData
                                    join obj in objs on so.PersonId equals obj.Id
                                    select new { PersonId = so.PersonId, Id = so.Id, Description = obj.GetType().GetProperty("Person_FirstName").GetValue(obj, null) + " " + obj.GetType().GetProperty("Person_LastName").GetValue(obj, null) };

                foreach (var item in idPersonIdMap)
                {
                    result.Add(new NameValue(item.Description, item.PersonId.ToString()));
                }
            }
            else
            {
                var idDescMap = from so in segmentedData
                                join obj in objs on so.Id equals obj.Id
                                select new { Id = obj.Id, Description = obj.Descriptive };

                foreach (var item in idDescMap)
                {
                    result.Add(new NameValue(item.Description, item.Id.ToString()));
                }
            }

            return result.ToArray();
        }

        private IEnumerable<IDataModel> GetRiskAssessmentSegmentedData_PeopleCustomer(int? tenantId, object entityId)
        {
            // Count and data for risk assessment use the same segment builder, so the count always
            // describes the same rows that the data call returns.
            var segment = BuildForRiskAssessment_PeopleCustomer(tenantId, entityId);

            try
            {
                return SegmentService.GetSegmentedData(tenantId, segment, writable: true);
            }
            catch (Exception e)
            {
                throw new PeltafenComplianceException(
                    base.LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.People.Customer"), 
                    GetType().FullName + "." + nameof(GetRiskAssessmentSegmentedData_PeopleCustomer),
                    e
                );
            }
        }

        private int GetRiskAssessmentSegmentedDataCount_PeopleCustomer(int? tenantId, object entityId)
        {
            var segment = BuildForRiskAssessment_PeopleCustomer(tenantId, entityId);

            try
            {
                return SegmentService.CountSegmentedData(tenantId, segment, writable: true);
            }
            catch (Exception e)
            {
                throw new PeltafenComplianceException(
                    base.LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.People.Customer"),
                    GetType().FullName + "." + nameof(GetRiskAssessmentSegmentedData_PeopleCustomer),
                    e
                );
            }
        }
    }
}
