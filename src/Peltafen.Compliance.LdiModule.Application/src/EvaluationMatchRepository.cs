/*
 * Builds dashboard chart figures and source-kind lists from evaluation matches by running
 * hand-written SQL through a command from the repository base instead of LINQ. Each public method
 * first awaits EnsureConnectionOpenAsync, then binds typed SqlParameters, reads rows with a
 * forward-only reader into a list and returns it as an array. The chart methods count only matches
 * whose evaluation is the latest in its chain (NextEvaluationId is null), belongs to the tenant
 * and was created between the two dates. Slice labels come either from the host source kinds table
 * or from the "Ldi" localization source through L.
 */
using Abp.EntityFrameworkCore;
using Abp.Localization;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore.Repositories;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Repository for EvaluationMatch entities keyed by long; its own methods return aggregates and
    /// id lists rather than entities.
    /// </summary>
    public class EvaluationMatchRepository : ComplianceRepositoryBase<EvaluationMatch, long>
    {
        /// <summary>
        /// Used only by L to turn resource keys into display labels for chart slices.
        /// </summary>
        private readonly ILocalizationManager _lm;

        public EvaluationMatchRepository(IDbContextProvider<ComplianceDbContext> dbContextProvider, ILocalizationManager localizationManager)
            : base(dbContextProvider)
        {
            _lm = localizationManager;
        }

        /// <summary>
        /// Looks a key up in the "Ldi" localization source, which LdiApplicationModule registers
        /// from embedded XML resources.
        /// </summary>
        private string L(string name)
        {
            return _lm.GetString("Ldi", name);
        }

        /// <summary>
        /// Returns matches grouped by source kind for chart purposes. 
        /// </summary>
        /// <param name="tenantId">The id of the tenant.</param>
        /// <param name="f">The lower range of evaluations.</param>
        /// <param name="t">The upper range of evaluations.</param>
        public async Task<ChartData[]> GetMatchesBySourceKindChartDataAsync(int tenantId, DateTime f, DateTime t)
        {
            await EnsureConnectionOpenAsync(); // Kick the DbContext open before opening a reader with a SqlClient connection instance.

            // The context is needed only to read host source kinds through EF, next to the raw
            // query below.
            var context = await GetContextAsync();
            var kindId = default(int); // Work variable used for reading. 
            var result = new List<ChartData>(16);
            // All host source kinds are loaded once per call, so each grouped row is labelled by
            // an in-memory lookup rather than another query.
            var sourceKinds = context.HostSourceKinds.ToList();
            // Returns one row per source kind that has at least one match; kinds without matches
            // produce no slice. BETWEEN is inclusive at both ends, so an evaluation created
            // exactly at t is counted.
            var sql = @"select [SourceKindId], count(1)
                                  from [Ldi].[EvaluationMatch]
                                 where [EvaluationId] in (select [Id] from [Ldi].[Evaluation]
                                                           where [NextEvaluationId] is null
                                                             and [TenantId] = @tid
                                                             and [CreatedOnUtc] between @f and @t)
                              group by [SourceKindId]";
            // The dates go as SqlDbType.DateTime and the tenant id as Int; the same @tid, @f and
            // @t names appear in the subquery.
            var parameters = new[]
            {
                new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId },
                new SqlParameter("@f", SqlDbType.DateTime) { Value = f },
                new SqlParameter("@t", SqlDbType.DateTime) { Value = t },
            };

            using (var command = CreateCommand(sql, CommandType.Text, parameters))
            using (var rd = await command.ExecuteReaderAsync())
            {
                while (rd.Read())
                {
                    // The lambda in the name lookup below captures kindId, so it sees the value
                    // just read for the current row.
                    kindId = rd.GetInt32(0);
                    // A kind id absent from the loaded host source kinds still adds a slice, with
                    // a null Name. Example: a row (3, 42) where kind 3 has legend X becomes Name
                    // X, Value 42.0.
                    result.Add(new ChartData
                    {
                        Name = sourceKinds.FirstOrDefault(x => x.Id == kindId)?.Legend,
                        Value = Convert.ToDouble(rd.GetInt32(1))
                    });
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns source kinds of matches. 
        /// </summary>
        public async Task<int[]> GetRegisteredSourceKindsAsync(int tenantId)
        {
            await EnsureConnectionOpenAsync(); // Kick the DbContext open before opening a reader with a SqlClient connection instance.

            // Unlike the chart queries, this has no date or latest-evaluation filter: it covers
            // every match of the tenant.
            var sql = @"select distinct [SourceKindId]
                                  from [Ldi].[EvaluationMatch]
                                 where [TenantId] = @tid";
            var parameters = new[]
            {
                new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId }
            };
            var result = new List<int>(16);

            using (var command = CreateCommand(sql, CommandType.Text, parameters))
            using (var rd = await command.ExecuteReaderAsync())
            {
                while (rd.Read())
                {
                    result.Add(rd.GetInt32(0));
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns situation by source kind for chart purposes. 
        /// </summary>
        /// <param name="tenantId">The id of the tenant.</param>
        /// <param name="f">The lower range of evaluations.</param>
        /// <param name="t">The upper range of evaluations.</param>
        public async Task<ChartData[]> GetSituationBySourceKindChartDataAsync(int tenantId, int sourceKindId, DateTime f, DateTime t)
        {
            await EnsureConnectionOpenAsync(); // Kick the DbContext open before opening a reader with a SqlClient connection instance.

            #region 1. Count matches grouped by evaluation result
            // Counts only matches already marked Negative or Positive; the column holds enum names
            // as text, which the reader parses back into EvaluationResultType.
            var sql = @"select a.[EvaluationResult]
                                     , count(1)
                                  from [Ldi].[EvaluationMatch] a
                                 where a.[EvaluationResult] in ('Negative', 'Positive')
                                   and a.[TenantId] = @tid
                                   and a.[SourceKindId] = @kid
                                   and a.[EvaluationId] in (select z.[Id] from [Ldi].[Evaluation] z
                                                             where z.[NextEvaluationId] is null
                                                               and z.[TenantId] = @tid
                                                               and z.[CreatedOnUtc] between @f and @t)
                              group by a.[EvaluationResult]";
            var parameters = new[]
            {
                new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId },
                new SqlParameter("@kid", SqlDbType.Int) { Value = sourceKindId },
                new SqlParameter("@f", SqlDbType.DateTime) { Value = f },
                new SqlParameter("@t", SqlDbType.DateTime) { Value = t },
            };
            // Shared by both sections, so the returned array lists the evaluation-result slices
            // first and the IsDocumentMatch slices after them.
            var result = new List<ChartData>(8);

            using (var command = CreateCommand(sql, CommandType.Text, parameters))
            using (var rd = await command.ExecuteReaderAsync())
            {
                while (rd.Read())
                {
                    var resultType = EvaluationResultType.NotEvaluated;
                    // Rows whose text does not parse into EvaluationResultType are skipped instead
                    // of failing the chart. The label key is built from the enum name, e.g.
                    // Positive gives "Ldi.EvaluationResultType.Positive".
                    if (Enum.TryParse(rd.GetString(0), out resultType))
                    {
                        result.Add(new ChartData
                        {
                            Name = L("Ldi.EvaluationResultType." + Enum.GetName(typeof(EvaluationResultType), resultType)),
                            Value = Convert.ToDouble(rd.GetInt32(1))
                        });
                    }
                }
            }
            #endregion

            #region 2. Count positives and posibles for complementing the matches counted above.
            // Same filters as above, but for matches still NotEvaluated, grouped by
            // IsDocumentMatch instead of by result.
            sql = @"select a.[IsDocumentMatch]
                                 , count(1)
                              from [Ldi].[EvaluationMatch] a
                             where a.[EvaluationResult] = 'NotEvaluated'
                               and a.[TenantId] = @tid
                               and a.[SourceKindId] = @kid
                               and a.[EvaluationId] in (select z.[Id] from [Ldi].[Evaluation] z
                                                         where z.[NextEvaluationId] is null
                                                           and z.[TenantId] = @tid
                                                           and z.[CreatedOnUtc] between @f and @t)
                          group by a.[IsDocumentMatch]";
            // The same four values are bound again with fresh SqlParameter objects for the second
            // command.
            parameters = new[]
            {
                new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId },
                new SqlParameter("@kid", SqlDbType.Int) { Value = sourceKindId },
                new SqlParameter("@f", SqlDbType.DateTime) { Value = f },
                new SqlParameter("@t", SqlDbType.DateTime) { Value = t },
            };

            using (var command = CreateCommand(sql, CommandType.Text, parameters))
            using (var rd = await command.ExecuteReaderAsync())
            {
                while (rd.Read())
                {
                    // A true IsDocumentMatch is labelled with the Sys.Positive key and false with
                    // the Sys.Posible key.
                    result.Add(new ChartData
                    {
                        Name = rd.GetBoolean(0)
                            ? L("Ldi.MatchResult.Sys.Positive")
                            : L("Ldi.MatchResult.Sys.Posible"),
                        Value = Convert.ToDouble(rd.GetInt32(1)),
                    });
                }
            }
            #endregion

            return result.ToArray();
        }

    }
}
