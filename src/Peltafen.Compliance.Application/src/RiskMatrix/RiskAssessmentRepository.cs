/*
 * Repository for risk assessments that also runs raw SQL report queries for chart data. Both
 * queries count customers per risk level (Igr), using only each customer's latest assessment
 * inside a date range, with an optional filter on matrix ids. The second query also limits the
 * count to one person type. Each method first fills one zero-valued entry per RiskLevel, labelled
 * through the Globals localization source. It then runs the query on the context's connection and
 * overwrites the count of each level the query returns, matching rows to entries by their
 * localized label.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using Abp.EntityFrameworkCore;
using Abp.Localization;

using Peltafen.Compliance.Chart;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore.Repositories;
using Peltafen.Compliance.RiskMatrix.Operational;

namespace Peltafen.Compliance.RiskMatrix
{
    public class RiskAssessmentRepository : ComplianceRepositoryBase<RiskAssessment, long>
    {
        private readonly ILocalizationManager _localizationManager;

        public RiskAssessmentRepository(IDbContextProvider<ComplianceDbContext> dbContextProvider, ILocalizationManager localizationManager) : base(dbContextProvider)
        {
            _localizationManager = localizationManager;
        }

        private string L(string name)
        {
            return _localizationManager.GetString("RiskMatrix", name);
        }

        /// <summary>
        /// The date range [f, t] includes both ends. A null or empty riskMatrixIds means all
        /// matrices.
        /// </summary>
        public async Task<ChartData[]> GetClientsCountByRiskChartDataAsync(int tenantId, DateTime f, DateTime t, int[] riskMatrixIds)
        {
            // The connection is opened explicitly because the command below runs on the context's
            // raw connection instead of through EF queries.
            await base.EnsureConnectionOpenAsync();

            // Counts each customer once by their latest assessment inside [f, t], both ends
            // inclusive. The inner query is filtered by matrix but not by tenant; the outer WHERE
            // applies both filters afterwards.
            string query = @"SELECT ra.Igr, COUNT(*) as NumRegistros
                                FROM RM.RiskAssessment ra
                                JOIN (
                                    SELECT CustomerId, MAX(CreationTime) AS MaxCreationTime
                                    FROM RM.RiskAssessment
                                    WHERE CustomerId IS NOT NULL 
                                    AND CreationTime BETWEEN @f AND @t
                                    AND (@riskMatrixIds IS NULL OR MatrixId IN (SELECT CAST(Value AS BIGINT) FROM STRING_SPLIT(@riskMatrixIds,',')))
                                    GROUP BY CustomerId
                                ) ra2 ON ra.CustomerId = ra2.CustomerId AND ra.CreationTime = ra2.MaxCreationTime
                                WHERE ra.TenantId = @tid
                                AND (@riskMatrixIds IS NULL OR MatrixId IN (SELECT CAST(Value AS BIGINT) FROM STRING_SPLIT(@riskMatrixIds,',')))
                                GROUP BY ra.Igr";

            // An empty or null id array becomes DBNull, so the "@riskMatrixIds IS NULL" branch
            // turns the matrix filter off. Otherwise the ids are joined, so {3, 5} becomes "3,5",
            // and STRING_SPLIT turns that back into BIGINT values.
            SqlParameter[] sqlParameters =
            {
                new SqlParameter("@tid", System.Data.SqlDbType.Int) { Value = tenantId },
                new SqlParameter("@f", System.Data.SqlDbType.DateTime) { Value = f },
                new SqlParameter("@t", System.Data.SqlDbType.DateTime) { Value = t },
                new SqlParameter("@riskMatrixIds", System.Data.SqlDbType.NVarChar) { Value = (null == riskMatrixIds || riskMatrixIds.Length == 0) ? DBNull.Value : string.Join(",", riskMatrixIds) },
            };

            // 16 is only the initial capacity. The list holds one entry for each RiskLevel value.
            List<ChartData> result = new(16);

            // Add an item for each possible value

            foreach (RiskLevel igr in Enum.GetValues<RiskLevel>())
            {
                // Labels are keyed by the numeric enum value, so RiskLevel 2 reads
                // "Lbl.RiskLevel.2" from the Globals source.
                string resultName = _localizationManager.GetString("Globals", $"Lbl.RiskLevel.{(int)igr}");
                result.Add(new ChartData() { Name = resultName, Value = 0 });
            }

            // Execute the query and update the values

            using (var cmd = CreateCommand(query, System.Data.CommandType.Text, sqlParameters))
            using (var data = await cmd.ExecuteReaderAsync())
            {
                while (data.Read())
                {
                    string resultName = _localizationManager.GetString("Globals", $"Lbl.RiskLevel.{data.GetInt32(0)}");
                    // A row is matched to its pre-filled entry by localized label, so every Igr
                    // the query returns must be a RiskLevel value.
                    result.Find(x => x.Name == resultName).Value = Convert.ToDouble(data.GetInt32(1));
                }

                // Levels with no rows keep their zero count, and the array stays in enum order.
                return result.ToArray();
            }
        }

        /// <summary>
        /// The person-type join appears in both the inner and the outer query. As a result,
        /// "latest" is chosen only among assessments of people of that type, and only those rows
        /// are counted.
        /// </summary>
        public async Task<ChartData[]> GetClientsCountByRiskAndPersonTypeChartDataAsync(int tenantId, int personTypeId, DateTime f, DateTime t, int[] riskMatrixIds)
        {
            await base.EnsureConnectionOpenAsync();

            string query = @"SELECT ra.Igr, COUNT(*) as NumRegistros
                                FROM RM.RiskAssessment ra
                                JOIN (
                                    SELECT r.CustomerId, MAX(r.CreationTime) AS MaxCreationTime
                                    FROM RM.RiskAssessment r
                                    JOIN People.Person pp ON pp.Id = r.PersonId AND pp.PersonType = @p
                                    WHERE r.CustomerId IS NOT NULL 
                                    AND r.CreationTime BETWEEN @f AND @t
                                    AND (@riskMatrixIds IS NULL OR r.MatrixId IN (SELECT CAST(Value AS BIGINT) FROM STRING_SPLIT(@riskMatrixIds,',')))
                                    GROUP BY r.CustomerId
                                ) ra2 ON ra.CustomerId = ra2.CustomerId AND ra.CreationTime = ra2.MaxCreationTime
                                JOIN People.Person p ON p.Id = ra.PersonId AND p.PersonType = @p
                                WHERE ra.TenantId = @tid
                                AND (@riskMatrixIds IS NULL OR MatrixId IN (SELECT CAST(Value AS BIGINT) FROM STRING_SPLIT(@riskMatrixIds,',')))
                                GROUP BY ra.Igr";

            // @p carries the person type for both joins. The other parameters work the same way as
            // in GetClientsCountByRiskChartDataAsync.
            SqlParameter[] sqlParameters =
            {
                new SqlParameter("@tid", System.Data.SqlDbType.Int) { Value = tenantId },
                new SqlParameter("@f", System.Data.SqlDbType.DateTime) { Value = f },
                new SqlParameter("@t", System.Data.SqlDbType.DateTime) { Value = t },
                new SqlParameter("@p", System.Data.SqlDbType.Int) { Value = personTypeId },
                new SqlParameter("@riskMatrixIds", System.Data.SqlDbType.NVarChar) { Value = (null == riskMatrixIds || riskMatrixIds.Length == 0) ? DBNull.Value : string.Join(",", riskMatrixIds) },
            };

            List<ChartData> result = new(16);

            // Add an item for each possible value

            foreach (RiskLevel igr in Enum.GetValues<RiskLevel>())
            {
                // The entries are pre-filled in enum order with zero counts, so risk levels with
                // no matching customers still appear on the chart.
                string resultName = _localizationManager.GetString("Globals", $"Lbl.RiskLevel.{(int)igr}");
                result.Add(new ChartData() { Name = resultName, Value = 0 });
            }

            // Execute the query and update the values

            using (var cmd = CreateCommand(query, System.Data.CommandType.Text, sqlParameters))
            using (var data = await cmd.ExecuteReaderAsync())
            {
                while (data.Read())
                {
                    // The Igr in column 0 is turned into the same Globals label used when the
                    // entries were filled, which is what lets Find locate the entry.
                    string resultName = _localizationManager.GetString("Globals", $"Lbl.RiskLevel.{data.GetInt32(0)}");
                    result.Find(x => x.Name == resultName).Value = Convert.ToDouble(data.GetInt32(1));
                }

                // The returned array keeps enum order and always has one entry per RiskLevel.
                return result.ToArray();
            }
        }
    }
}
