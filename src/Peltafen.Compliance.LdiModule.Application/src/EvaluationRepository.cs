/*
 * Answers dashboard and batch-control questions about evaluations with hand-written SQL read under
 * NOLOCK hints, plus one LINQ query through the EF context. Each raw-SQL method awaits
 * EnsureConnectionOpenAsync before CreateCommand, binds the tenant and other values as typed
 * SqlParameters, and either reads one scalar count or streams rows into a list returned as an
 * array. Evaluation results are stored and compared as enum name strings, while the system result
 * is compared as an integer. The monthly chart method builds its CASE expression, its parameter
 * list and its empty result entries in one loop, so the period index returned by SQL is also the
 * position of an entry in the result list.
 */
using Abp.EntityFrameworkCore;
using Abp.Localization;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore.Repositories;
using Peltafen.Compliance.LdiModule.Dashboard;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Repository for Evaluation entities keyed by long; its own methods return counts, id lists
    /// and chart data.
    /// </summary>
    public class EvaluationRepository : ComplianceRepositoryBase<Evaluation, long>
    {
        private readonly ILocalizationManager _localizationManager;

        public EvaluationRepository(IDbContextProvider<ComplianceDbContext> dbContextProvider, ILocalizationManager localizationManager) : base(dbContextProvider)
        {
            _localizationManager = localizationManager;
        }

        /// <summary>
        /// Reads a key from the "Ldi" localization source for chart and period labels.
        /// </summary>
        private string L(string name)
        {
            return _localizationManager.GetString("Ldi", name);
        }

        /// <summary>
        /// Counts the evaluations of a specific control in a batch, whose results match a specific evaluation result type.
        /// </summary>
        public async Task<int> CountEvaluationsForBatchControlWithEvaluationResultAsync(int tenantId, long controlId, EvaluationResultType evaluationResult)
        {
            await EnsureConnectionOpenAsync(); // Kick the DbContext open before opening a reader with a SqlClient connection instance.

            // Only each person-control record's last evaluation for the control is considered, so
            // earlier evaluations of the same person are not counted. The result is compared by
            // name, e.g. EvaluationResultType.Positive is sent as the string "Positive".
            var sql = @"select count(1) 
                                  from [Ldi].[Evaluation] with (nolock)
                                 where [TenantId] = @tid
                                   and [EvaluationResult] = @evaluationResult
                                   and [Id] in (select [LastEvaluationId] from [Ldi].[PersonControlRecord]
                                                 where [ControlId] = @ctlid
                                                   and [TenantId] = @tid)";
            var parameters = new[]
            {
                new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId },
                new SqlParameter("@ctlid", SqlDbType.BigInt) { Value = controlId },
                new SqlParameter("@evaluationResult", SqlDbType.NVarChar) { Value = Enum.GetName(typeof(EvaluationResultType), evaluationResult) },
            };
            using (var command = CreateCommand(sql, CommandType.Text, parameters))
            {
                var result = await command.ExecuteScalarAsync();

                // COUNT yields a single row, and a null or DBNull scalar is still mapped to 0
                // before converting.
                return result == null || result is DBNull ? 0 : Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Counts the evaluations of a specific control in a batch, whose results match the software result being input in parameter.
        /// </summary>
        public async Task<int> CountEvaluationsForBatchControlWithSystemResultAsync(int tenantId, long controlId, MatchResult systemResult)
        {
            await EnsureConnectionOpenAsync(); // Kick the DbContext open before opening a reader with a SqlClient connection instance.

            // Same shape as the count above, but filters on SystemResult, which is compared with
            // the integer value of MatchResult.
            var sql = @"select count(1) 
                                  from [Ldi].[Evaluation] with (nolock)
                                 where [TenantId] = @tid
                                   and [SystemResult] = @systemResult
                                   and [Id] in (select [LastEvaluationId] from [Ldi].[PersonControlRecord]
                                                 where [ControlId] = @ctlid
                                                   and [TenantId] = @tid)";

            var parameters = new[]
            {
                new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId },
                new SqlParameter("@ctlid", SqlDbType.BigInt) { Value = controlId },
                new SqlParameter("@systemResult", SqlDbType.Int) { Value = (int)systemResult },
            };
            using (var command = CreateCommand(sql, CommandType.Text, parameters))
            {
                var result = await command.ExecuteScalarAsync();

                return result == null || result is DBNull ? 0 : Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Returns unique list of user ids of those users who have created any evaluation. 
        /// </summary>
        public async Task<long[]> GetCreatorUserIdsAsync(int tenantId)
        {
            await EnsureConnectionOpenAsync();

            // OPTION (RECOMPILE) makes SQL Server compile a fresh plan for each tenant value
            // instead of reusing a cached one.
            var sql = @"SELECT DISTINCT [CreatedById] 
                                  FROM [Ldi].[Evaluation] WITH (NOLOCK)
                                 WHERE [TenantId] = @p_TenantId_0 OPTION (RECOMPILE)";
            var parameters = new[]
            {
                new SqlParameter("@p_TenantId_0", SqlDbType.Int) { Value = tenantId }
            };
            var result = new List<long>(1024);

            using (var command = CreateCommand(sql, CommandType.Text, parameters))
            using (var rd = await command.ExecuteReaderAsync())
            {
                while (rd.Read())
                {
                    result.Add(rd.GetInt64(0));
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns counts of evaluations done by users.
        /// </summary>
        /// <param name="tenantId">The id of the tenant.</param>
        /// <param name="f">From when should evaluations be counted.</param>
        /// <param name="t">To when should evaluations be counted.</param>
        public async Task<EvaluationCountByUserOutput[]> GetEvaluationCountByUserAsync(int tenantId, DateTime f, DateTime t)
        {
            await EnsureConnectionOpenAsync();

            // Groups by evaluator within the inclusive EvaluatedOnUtc range: column 2 is the
            // total, and columns 3 and 4 count only Positive or Negative rows, because COUNT skips
            // the nulls the CASE yields otherwise. The inner join leaves out evaluators without an
            // AbpUsers row, and rows are ordered by the joined full name. Example: an evaluator
            // with 5 evaluations, 2 Positive and 1 Negative, gives Total 5, Positives 2, Negatives
            // 1.
            var sql = @"select a.[EvaluatedById]
                                     , z.[Name] + ' ' + z.[Surname]
                                     , COUNT(1)
	                                 , COUNT(CASE WHEN [EvaluationResult] = 'Positive' then EvaluatedById end)
	                                 , COUNT(CASE WHEN [EvaluationResult] = 'Negative' then EvaluatedById end)
                                from [Ldi].[Evaluation] a with (nolock)
                                join [dbo].[AbpUsers] z ON z.[Id] = a.[EvaluatedById]
                                where a.[EvaluatedById] is not null
                                and a.[TenantId] = @tid
                                and a.[EvaluatedOnUtc] between @f and @t
                                group by a.[EvaluatedById], z.[Name] + ' ' + z.[Surname]
                                order by 2";
            var parameters = new[]
            {
                new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId },
                new SqlParameter("@f", SqlDbType.DateTime) { Value = f },
                new SqlParameter("@t", SqlDbType.DateTime) { Value = t },
            };
            var result = new List<EvaluationCountByUserOutput>(128);

            using (var command = CreateCommand(sql, CommandType.Text, parameters))
            using (var reader = await command.ExecuteReaderAsync())
            {
                while (reader.Read())
                {
                    // Ordinals follow the SELECT order: id, full name, total, positives,
                    // negatives.
                    result.Add(new EvaluationCountByUserOutput
                    {
                        UserId = reader.GetInt64(0),
                        UserName = reader.GetString(1),
                        Total = reader.GetInt32(2),
                        Positives = reader.GetInt32(3),
                        Negatives = reader.GetInt32(4)
                    });
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns one entry per calendar month for the last periods months, ending with the
        /// current month, each holding counts per evaluation result for the latest evaluations
        /// created in that month.
        /// </summary>
        public async Task<ChartDataWithSeries[]> GetEvaluationsByEvaluationResultChartDataAsync(int tenantId, int periods = 12)
        {
            if (periods <= 0) periods = 12;

            await EnsureConnectionOpenAsync();

            var result = new List<ChartDataWithSeries>(periods);
            // Month boundaries come from the server's local date but are tagged as UTC, so the
            // buckets are whole calendar months compared against CreatedOnUtc.
            var thisMonthStart = DateTime.SpecifyKind(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTimeKind.Utc);
            // Starts one month before the first bucket because the loop advances f before using
            // it. Example with periods 12 and current month M: f starts at M-12, the first bucket
            // is [M-11, M-10) and the last is [M, M+1).
            var f = DateTime.SpecifyKind(thisMonthStart.AddMonths(periods * -1), DateTimeKind.Utc);
            var t = default(DateTime);
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId },
            };
            var caseSql = "";
            for (var i = 0; i < periods; i++)
            {
                f = DateTime.SpecifyKind(f.AddMonths(1), DateTimeKind.Utc);
                // Each bucket ends where the next month starts and excludes that instant, so ranges
                // never overlap.
                t = DateTime.SpecifyKind(f.AddMonths(1), DateTimeKind.Utc);

                // Names let the outer WHERE reuse the outermost bounds: the first start is plain
                // @f (then @f1, @f2, ...) and the last end is plain @t (earlier ones @t0, @t1,
                // ...). Example with periods 3: >= @f and < @t0 gives 0, >= @f1 and < @t1 gives 1,
                // >= @f2 and < @t gives 2.
                caseSql += $"WHEN CreatedOnUtc >= {(i > 0 ? "@f" + i.ToString() : "@f")} AND CreatedOnUtc < {(((i + 1) == periods) ? "@t" : ("@t" + i.ToString()))} THEN {i.ToString()}\n";
                parameters.Add(new SqlParameter($"@f{(i > 0 ? i.ToString() : "")}", SqlDbType.DateTime) { Value = f });
                parameters.Add(new SqlParameter($"@t{((i + 1) < periods ? i.ToString() : "")}", SqlDbType.DateTime) { Value = t });

                // Every month gets an entry up front with an empty series, so months without
                // evaluations still appear and result[i] matches CASE value i. The name is the
                // bucket start in the localized month-year pattern, upper-cased.
                result.Add(new ChartDataWithSeries
                {
                    Name = f.ToString(L("Ldi.Ui.Fmt.DateTimeMMMYYYY")).ToUpperInvariant(),
                    Series = Array.Empty<ChartData>()
                });
            }

            // The CASE text is repeated in GROUP BY because the Period alias cannot be used there.
            // Only the tenant's latest evaluations (NextEvaluationId is null) created from the
            // first bucket start up to, but excluding, the last bucket end are counted.
            var sql = "SELECT EvaluationResult,\r\n" +
                                "\t\t                COUNT(*) AS Count,\r\n" +
                                $"\t\t                CASE {caseSql}END AS Period\r\n" +
                                "                        FROM [Ldi].[Evaluation] with (nolock)\r\n" +
                                "                        WHERE [NextEvaluationId] is null \r\n" +
                                "                        AND [TenantId] = @tid\r\n" +
                                $"                        AND [CreatedOnUtc] >= @f and [CreatedOnUtc] < @t \r\n" +
                                $"                        GROUP BY CASE {caseSql}END, EvaluationResult\r\n" +
                                "                        ORDER BY Period, EvaluationResult";

            using (var command = CreateCommand(sql, CommandType.Text, parameters.ToArray()))
            using (var reader = await command.ExecuteReaderAsync())
            {
                while (reader.Read())
                {
                    var resultType = EvaluationResultType.NotEvaluated;
                    if (Enum.TryParse(reader.GetString(0), out resultType))
                    {
                        // Column 2 is the bucket index; the WHERE covers exactly the union of the
                        // contiguous buckets, so each row falls in one of them and the index
                        // points into result.
                        var p = reader.GetInt32(2);
                        var list = result[p].Series?.ToList();
                        // Extra carries the bucket bounds as JavaScript epoch values, recomputed
                        // from thisMonthStart: index p spans from thisMonthStart plus (p + 1 -
                        // periods) months to one month later, e.g. with periods 12 index 11 is the
                        // current month.
                        var newSeries = new ChartData
                        {
                            Name = L("Ldi.EvaluationResultType." + Enum.GetName(typeof(EvaluationResultType), resultType)),
                            Value = Convert.ToDouble(reader.GetInt32(1)),
                            Extra = new
                            {
                                PeriodStart = thisMonthStart.AddMonths(p + 1 - periods).ToUnixEpochForJavascript(),
                                PeriodEnd = thisMonthStart.AddMonths(p + 2 - periods).ToUnixEpochForJavascript(),
                                Result = Enum.GetName(typeof(EvaluationResultType), resultType),
                            }
                        };

                        if (list != null) // Append a new ChartData tuple to ChartDataWithSeries tuple's series.
                        {
                            list.Add(newSeries);
                        }
                        else // Create a new ChartData tuple to ChartDataWithSeries tuple's series.
                        {
                            list = new List<ChartData>
                            {
                                newSeries
                            };
                        }

                        // The period's series array is rebuilt with the new item at the end each
                        // time a row for that period is read.
                        result[reader.GetInt32(2)].Series = list.ToArray();
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns the source kinds of the matches of every tenant's evaluations.
        /// </summary>
        public async Task<int[]> GetRegisteredSourceKindsAsync()
        {
            // Goes through EF rather than raw SQL and has no tenant filter, so it returns the
            // distinct source kinds over every tenant's matches.
            return await Context.EvaluationMatches.Select(x => x.SourceKindId).Distinct().ToArrayAsync();
        }

        /// <summary>
        /// Returns unique list of user ids of those users who have evaluated any evaluation. 
        /// </summary>
        public async Task<long[]> GetEvaluatorUserIdsAsync(int tenantId)
        {
            await EnsureConnectionOpenAsync();

            // Evaluations with no EvaluatedById are excluded, so each id returned belongs to
            // someone who evaluated.
            var sql = @"SELECT DISTINCT [EvaluatedById] 
                                  FROM [Ldi].[Evaluation] WITH (NOLOCK)
                                 WHERE [TenantId] = @p_TenantId_0 
                                   AND [EvaluatedById] IS NOT NULL OPTION (RECOMPILE)";
            var parameters = new[]
            {
                new SqlParameter("@p_TenantId_0", SqlDbType.Int) { Value = tenantId }
            };
            var result = new List<long>(1024);

            using (var command = CreateCommand(sql, CommandType.Text, parameters))
            using (var rd = await command.ExecuteReaderAsync())
            {
                while (rd.Read())
                {
                    result.Add(rd.GetInt64(0));
                }
            }

            return result.ToArray();
        }
    }
}
