/*
 * Declares a named service that runs a rule for one person and lists data sets and the options for
 * their columns. It also returns segmented risk-assessment data together with a matching count.
 */
using Abp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Compliance.Data.Rules;

namespace Peltafen.Compliance.Data.InfoServices
{
    public interface ISegmentedInfoService
    {
        string ServiceName { get; }

        Task<RuleResult> ExecuteRuleAsync(
            int? tenantId,
            long personId,
            Rule rule
            );
        /// <summary>
        /// Unlike GetDataSetColumnValueOptions, takes a step number plus the values already
        /// selected.
        /// </summary>
        Task<NameValue[]> GetDataSetColumnBuildStepOptions(
            int? tenantId,
            string dataSetName,
            string dataSetColumnName,
            int step,
            string[] selectedValues
            );

        Task<NameValue[]> GetDataSetColumnValueOptions(
            int? tenantId,
            string dataSetName,
            string dataSetColumnName
            );

        Task<DataSet[]> GetDataSetsAsync(int? tenantId);

        IEnumerable<IDataModel> GetRiskAssessmentSegmentedData(
            int? tenantId,
            string dataSetName,
            string entityIdKind,
            object entityId,
            DateTime? from,
            DateTime? to
        );

        /// <summary>
        /// Takes the same six arguments as GetRiskAssessmentSegmentedData, so the count and the
        /// rows can be requested with one filter. The from and to bounds are nullable.
        /// </summary>
        int GetRiskAssessmentSegmentedDataCount(
            int? tenantId,
            string dataSetName,
            string entityIdKind,
            object entityId,
            DateTime? from,
            DateTime? to
        );
    }
}
