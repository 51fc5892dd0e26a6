/*
 * Reads per-tenant counts of service-usage records through raw SQL on the repository's connection.
 * One GetServicesUsageAsync overload counts a wide set of kinds over a single date range and
 * stores each count on the matching property of LdiServiceUsage. The other overload builds one
 * chart entry per calendar month, each filled by GetServiceUsageForPeriodAsync with localized kind
 * names and values over a smaller set of kinds. Both queries count only the given tenant's rows
 * that fall inside the inclusive range and have a StatusCode below 500, grouped by Kind. Labels
 * and the month format come from the "Ldi" localization source through L.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.EntityFrameworkCore;
using Abp.Localization;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore.Repositories;

namespace Peltafen.Compliance.LdiModule.Usage
{
    public class ServiceUsageRepository : ComplianceRepositoryBase<ServiceUsage, long>
    {
        /// <summary>
        /// Both range ends are inclusive because of BETWEEN. GROUP BY makes each Kind appear at
        /// most once, with its row count as an int in column 1. Kinds not listed here are never
        /// returned.
        /// </summary>
        private const string sql = @"select [Kind], count(1) from [Ldi].[ServiceUsage] 
                                 where [TimestampUtc] between @f and @t 
                                   and [Kind] in (
                                         'BulletinsSearch'
                                       , 'ExternalFechaNovedadGetting'
                                       , 'ExternalSourcesGetting'
                                       , 'ExternalSourcesSearch'
                                       , 'EvaluationFromApi'
                                       , 'OnLineEvaluation'
                                       , 'SearchRelatedItems'
                                       , 'SearchInformacionFiscal'
                                       , 'SearchPackColombiaMuisca'
                                       , 'SearchPackColombiaRF'
                                       , 'SearchPackColombiaRUES'
                                       , 'SearchPackColombiaAJ'
                                       , 'SearchPackColombiaCCR'
                                       , 'SearchPackColombiaBDME'
                                       , 'SearchPackColombiaRUAF'
                                       , 'SearchPackColombiaRUCOM'
					                   , 'SearchPackColombiaDEF'
					                   , 'SearchPackEcuadorPROJUD'
					                   , 'SearchPackEcuadorANTPEN'
					                   , 'SearchPackEcuadorGAFI'
					                   , 'SearchPackArgentinaSO'
					                   , 'SearchPackArgentinaDC'
                                       , 'SearchMoreInformation'
                                       , 'BrowseCorporateMesh'
                                       , 'PorfolioBatchControl'
                                   ) 
                                   and [TenantId] = @tid 
					               and [StatusCode] < 500
                              group by [Kind]";

        /// <summary>
        /// Applies the same filters as sql but over six kinds only; it feeds the monthly chart
        /// series.
        /// </summary>
        private const string sqlGrouped = @"select [Kind], count(1) from [Ldi].[ServiceUsage] 
                                 where [TimestampUtc] between @f and @t 
                                   and [Kind] in (
                                         'BulletinsSearch'
                                       , 'ExternalSourcesGetting'
                                       , 'ExternalSourcesSearch'
                                       , 'EvaluationFromApi'
                                       , 'OnLineEvaluation'
                                       , 'PorfolioBatchControl'
                                   ) 
                                   and [TenantId] = @tid 
					               and [StatusCode] < 500
                              group by [Kind]";

        private readonly ILocalizationManager _localizationManager;

        public ServiceUsageRepository(
              IDbContextProvider<ComplianceDbContext> dbContextProvider
            , ILocalizationManager localizationManager)
            : base(dbContextProvider)
        {
            _localizationManager = localizationManager;
        }

        public async Task<LdiServiceUsage> GetServicesUsageAsync(int tenantId, DateTime @f, DateTime @t)
        {
            // Opens the context's connection so the raw command created below can execute on it.
            await EnsureConnectionOpenAsync();

            // The parameters are typed SqlDbType.Int and DateTime and fill the @tid, @f and @t
            // placeholders in sql.
            SqlParameter[] parameters =
            {
                  new SqlParameter("@tid", System.Data.SqlDbType.Int) { Value = tenantId }
                , new SqlParameter("@f", System.Data.SqlDbType.DateTime) { Value = f }
                , new SqlParameter("@t", System.Data.SqlDbType.DateTime) { Value = t }
            };

            var result = new LdiServiceUsage();
            using var command = CreateCommand(sql, System.Data.CommandType.Text, parameters);
            using var reader = await command.ExecuteReaderAsync();
            while (reader.Read())
            {
                // Each row's Kind text is compared, case-sensitively, with the name of an
                // LdiServiceKind member, and its count is stored in the matching property. A Kind
                // that matches no member is ignored. The PorfolioBatchControl kind is stored in
                // PortfolioBatchControl.
                if (nameof(LdiServiceKind.BulletinsSearch).Equals(reader.GetString(0)))
                {
                    result.BulletinsSearch = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.ExternalFechaNovedadGetting).Equals(reader.GetString(0)))
                {
                    result.ExternalFechaNovedadGetting = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.ExternalSourcesGetting).Equals(reader.GetString(0)))
                {
                    result.ExternalSourcesGetting = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.ExternalSourcesSearch).Equals(reader.GetString(0)))
                {
                    result.ExternalSourcesSearch = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.EvaluationFromApi).Equals(reader.GetString(0)))
                {
                    result.EvaluationFromApi = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.OnLineEvaluation).Equals(reader.GetString(0)))
                {
                    result.OnLineEvaluation = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchRelatedItems).Equals(reader.GetString(0)))
                {
                    result.SearchRelatedItems = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchInformacionFiscal).Equals(reader.GetString(0)))
                {
                    result.SearchInformacionFiscal = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchMoreInformation).Equals(reader.GetString(0)))
                {
                    result.SearchMoreInformation = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.BrowseCorporateMesh).Equals(reader.GetString(0)))
                {
                    result.BrowseCorporateMesh = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.PorfolioBatchControl).Equals(reader.GetString(0)))
                {
                    result.PortfolioBatchControl = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackColombiaMuisca).Equals(reader.GetString(0)))
                {
                    result.SearchPackColombiaMuisca = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackColombiaRF).Equals(reader.GetString(0)))
                {
                    result.SearchPackColombiaRF = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackColombiaRUES).Equals(reader.GetString(0)))
                {
                    result.SearchPackColombiaRUES = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackColombiaAJ).Equals(reader.GetString(0)))
                {
                    result.SearchPackColombiaAJ = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackColombiaCCR).Equals(reader.GetString(0)))
                {
                    result.SearchPackColombiaCCR = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackColombiaBDME).Equals(reader.GetString(0)))
                {
                    result.SearchPackColombiaBDME = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackColombiaRUAF).Equals(reader.GetString(0)))
                {
                    result.SearchPackColombiaRUAF = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackColombiaRUCOM).Equals(reader.GetString(0)))
                {
                    result.SearchPackColombiaRUCOM = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackColombiaDEF).Equals(reader.GetString(0)))
                {
                    result.SearchPackColombiaDEF = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackEcuadorPROJUD).Equals(reader.GetString(0)))
                {
                    result.SearchPackEcuadorPROJUD = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackEcuadorANTPEN).Equals(reader.GetString(0)))
                {
                    result.SearchPackEcuadorANTPEN = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackEcuadorGAFI).Equals(reader.GetString(0)))
                {
                    result.SearchPackEcuadorGAFI = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackArgentinaSO).Equals(reader.GetString(0)))
                {
                    result.SearchPackArgentinaSO = reader.GetInt32(1);
                }
                else if (nameof(LdiServiceKind.SearchPackArgentinaDC).Equals(reader.GetString(0)))
                {
                    result.SearchPackArgentinaDC = reader.GetInt32(1);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one entry per month, oldest first, ending with the current month. A zero or
        /// negative periods value falls back to 12.
        /// </summary>
        public async Task<ChartDataWithSeries[]> GetServicesUsageAsync(int tenantId, int periods = 12)
        {
            if (periods <= 0)
                periods = 12;

            var result = new List<ChartDataWithSeries>(periods);
            await EnsureConnectionOpenAsync();

            // Both dates start on the first of a month: fin is the first of the current month and
            // inicio is periods months earlier. Each loop pass first moves inicio one month ahead,
            // then sets fin to one second before the following month. With periods 3 and a current
            // month M, inicio starts at the first of M-3. The three passes then cover M-2, M-1 and
            // M, each from its first day at 00:00:00 to its last day at 23:59:59.
            var fin = DateTime.SpecifyKind(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTimeKind.Utc);
            var inicio = DateTime.SpecifyKind(fin.AddMonths(periods * -1), DateTimeKind.Utc);

            for (int i = 0; i < periods; i++)
            {
                inicio = DateTime.SpecifyKind(inicio.AddMonths(1), DateTimeKind.Utc);
                fin = DateTime.SpecifyKind(inicio.AddMonths(1).AddSeconds(-1), DateTimeKind.Utc);

                // Name is the month start formatted with the localized pattern and upper-cased.
                // The monthly queries run one at a time, each awaited in turn.
                result.Add(new ChartDataWithSeries
                {
                      Name = inicio.ToString(L("Ldi.Ui.Fmt.DateTimeMMMYYYY")).ToUpperInvariant()
                    , Series = await GetServiceUsageForPeriodAsync(tenantId, inicio, fin)
                });
            }

            return result.ToArray();
        }

        /// <summary>
        /// Relies on the connection opened by the public caller and does not open it itself.
        /// Returns an empty array when no rows match.
        /// </summary>
        private async Task<ChartData[]> GetServiceUsageForPeriodAsync(int tenantId, DateTime @f, DateTime @t)
        {
            var result = new List<ChartData>();

            using (var command = CreateCommand(
                sqlGrouped,
                System.Data.CommandType.Text,
                new SqlParameter("@tid", System.Data.SqlDbType.Int) { Value = tenantId },
                new SqlParameter("@f", System.Data.SqlDbType.DateTime) { Value = f },
                new SqlParameter("@t", System.Data.SqlDbType.DateTime) { Value = t }))
            {
                using var reader = await command.ExecuteReaderAsync();
                while (reader.Read())
                {
                    // Kind values that do not parse as an LdiServiceKind are skipped. The label is
                    // looked up under the key "Ldi.LdiServiceKind.<name>", using the name of the
                    // parsed value.
                    if (System.Enum.TryParse<LdiServiceKind>(reader.GetString(0), out var serviceKind))
                    {
                        // Value is the row count as a double. Extra carries the period's start and
                        // end, converted by ToUnixEpochForJavascript, so each data point holds its
                        // own range.
                        result.Add(new ChartData
                        {
                              Name = L($"Ldi.LdiServiceKind.{System.Enum.GetName(serviceKind)}")
                            , Value = Convert.ToDouble(reader.GetInt32(1))
                            , Extra = new
                            {
                                  t0 = f.ToUnixEpochForJavascript()
                                , t1 = t.ToUnixEpochForJavascript()
                            }
                        });
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Looks up name in the "Ldi" localization source.
        /// </summary>
        private string L(string name) => _localizationManager.GetString("Ldi", name);
    }
}
