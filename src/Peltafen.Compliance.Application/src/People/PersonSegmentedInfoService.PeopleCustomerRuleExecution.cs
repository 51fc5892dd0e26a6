/*
 * Evaluates rules and risk-assessment queries against the People.Customer data set by handing
 * Segments to SegmentService. For rules, the data set is built from the tenant's
 * "People.Customer.Output" repository, the segment comes from BuildForRule_PeopleCustomerAsync,
 * and the rows are counted, matched through ComputeIsMatch, and read into a RuleResult only when
 * the count is above zero. The risk-assessment methods run the segment from
 * BuildForRiskAssessment_PeopleCustomer. Every SegmentService failure is rethrown as
 * PeltafenComplianceException with a localized message.
 */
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
        private async Task<RuleResult> ExecuteRule_PeopleCustomerAsync(
            int? tenantId,
            long personId,
            Peltafen.Compliance.Data.Rules.Rule rule)
        {
            var method = GetType().FullName + "." + nameof(ExecuteRule_PeopleCustomerAsync);

            var repo = await GetRepositoryAsync(tenantId, "People.Customer.Output", writable: true);
            // tenantId.Value throws InvalidOperationException when tenantId is null, so a tenant
            // is required on this path, unlike the risk-assessment methods below.
            var dataSet = InitializeDS_PeopleCustomer(tenantId.Value, repo);
            var ruleResult = new RuleResult()
            {
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName,
            };

            var segment = await BuildForRule_PeopleCustomerAsync(dataSet, tenantId, personId, rule);
            // Headers skip the "Id" key and follow the select order, which is the same order the
            // record loop reads values in.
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

            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);

            // Rows are fetched only after a non-zero count, so a rule with no matches makes a
            // single query.
            if (ruleResult.Count > 0)
            {
                try
                {
                    foreach (var result in SegmentService.GetSegmentedData(tenantId, segment, writable: true))
                    {
                        var ruleResultRecord = new RuleResultRecord(Convert.ToString(result["Id"]));

                        foreach (var col in segment.Statement.Columns.Where(x => !"Id".Equals(x.ColumnName)))
                        {
                            // Values are read by the column's Name, the same key used for the
                            // header, so the record and the header list stay aligned.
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

        private IEnumerable<IDataModel> GetRiskAssessmentSegmentedData_PeopleCustomer(int? tenantId, object entityId)
        {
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

        /// <summary>
        /// Returns the number of rows the risk-assessment segment selects, and rethrows any failure
        /// as PeltafenComplianceException.
        /// </summary>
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
