/*
 * Runs hand-built SQL queries against the Sos accumulator tables through the repository's own
 * connection instead of LINQ. Both methods follow one pattern. A period filter is added only when
 * both bounds are given, and its parameters are added under the same condition as its SQL text.
 * The code then blocks until the connection is open and reads the command's results. One method
 * picks the highest-risk accumulator configuration linked to a person. The other reads one numeric
 * property from that person's accumulator rows, optionally narrowed by one segment of the row Id.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore.Repositories;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosAcumulatorRepository : ComplianceRepositoryBase<SosAcumulator, string>
    {
        public SosAcumulatorRepository(IDbContextProvider<ComplianceDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        /// <summary>
        /// Returns the Id of the non-deleted AcumulatorConfiguration with the highest RiskLevel
        /// among those referenced by the person's Acumulator rows, or 0 when none matches. The
        /// period filter applies only when both from and to have values; if only one is given, all
        /// of the person's rows count.
        /// </summary>
        public long GetHigherRiskAcumulatorIdForIgrComputation(long personId, DateTime? from, DateTime? to)
        {
            var builder = new StringBuilder(1024);
            builder.Append("SELECT TOP(1) [Id]");
            builder.Append("  FROM [Sos].[AcumulatorConfiguration]");
            builder.Append(" WHERE [Id] IN (SELECT [AcumulatorId] FROM [Sos].[Acumulator]");
            builder.Append("                 WHERE [PersonId] = @p_PersonId");

            if (from.HasValue && to.HasValue)
            {
                builder.Append("                   AND [StartOfPeriod] >= @p_StartOfPeriod");
                builder.Append("                   AND [EndOfPeriod] <= @p_EndOfPeriod");
            }

            // The leading parenthesis closes the IN subquery, so IsDeleted and the ORDER BY apply
            // to AcumulatorConfiguration, not to Acumulator.
            builder.Append(")  AND [IsDeleted] = 0 ORDER BY [RiskLevel] DESC");

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = personId }
            };

            // Must use the same condition as the SQL text above, so every @ name in the query gets
            // a parameter and no extra parameter is sent.
            if (from.HasValue && to.HasValue)
            {
                parameters.Add(new SqlParameter("@p_StartOfPeriod", SqlDbType.DateTime) { Value = from.Value });
                parameters.Add(new SqlParameter("@p_EndOfPeriod", SqlDbType.DateTime) { Value = to.Value });
            }

            var result = 0L;
            // Blocks on the async open so the synchronous reader below has an open connection.
            EnsureConnectionOpenAsync().Wait();

            using (var cmd = CreateCommand(builder.ToString(), CommandType.Text, parameters.ToArray()))
            using (var reader = cmd.ExecuteReader())
            {
                // TOP(1) yields at most one row; with no row the result stays 0.
                if (reader.Read())
                {
                    result = reader.GetInt64(0);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one Acumulator column's values for a person, accumulator and period kind, newest
        /// EndOfPeriod first. With both bounds it returns every row inside the range; otherwise
        /// TOP(1) keeps only the latest row.
        /// </summary>
        public List<decimal> GetPropertyValuesForIgrComputation(SosAcumulatorConfiguration acum, string periodKind, string property, string column, string columnValue,
            long personId, DateTime? from, DateTime? to)
        {
            if (acum == null) throw new ArgumentNullException(nameof(acum));
            if (string.IsNullOrWhiteSpace(periodKind)) throw new ArgumentException($"'{nameof(periodKind)}' cannot be null or whitespace.", nameof(periodKind));
            if (string.IsNullOrWhiteSpace(property)) throw new ArgumentException($"'{nameof(property)}' cannot be null or whitespace.", nameof(property));

            var builder = new StringBuilder(1024);
            builder.Append("SELECT");

            if (!from.HasValue || !to.HasValue)
            {
                builder.Append(" TOP(1)");
            }

            // A column name can't be a parameter, so it is bracket-quoted with any ] doubled,
            // keeping the whole string one identifier.
            builder.Append("       [" + property.Replace("]", "]]") + "]");
            builder.Append("  FROM [Sos].[Acumulator]");
            builder.Append(" WHERE [AcumulatorId] = @p_AcumulatorId");
            builder.Append("   AND [PersonId] = @p_PersonId");
            builder.Append("   AND [PeriodKind] = @p_PeriodKind");

            if (from.HasValue && to.HasValue)
            {
                builder.Append("   AND [StartOfPeriod] >= @p_StartOfPeriod");
                builder.Append("   AND [EndOfPeriod] <= @p_EndOfPeriod");
            }

            // The Id filter needs both column and columnValue; the same test guards its parameter
            // below, so text and parameters stay in step.
            if (column.IsPresent() && columnValue.IsPresent())
            {
                builder.Append("   AND [Id] LIKE @p_Id");
            }

            builder.Append(" ORDER BY [EndOfPeriod] DESC");

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@p_AcumulatorId", SqlDbType.BigInt) { Value = acum.Id },
                new SqlParameter("@p_PersonId", SqlDbType.BigInt) { Value = personId },
                new SqlParameter("@p_PeriodKind", SqlDbType.NVarChar) { Value = periodKind, Size = periodKind.Length }
            };

            if (from.HasValue && to.HasValue)
            {
                parameters.Add(new SqlParameter("@p_StartOfPeriod", SqlDbType.DateTime) { Value = from.Value });
                parameters.Add(new SqlParameter("@p_EndOfPeriod", SqlDbType.DateTime) { Value = to.Value });
            }

            if (column.IsPresent() && columnValue.IsPresent())
            {
                // Builds a LIKE pattern with one colon-separated segment per configured column:
                // the chosen column gets columnValue and every other position gets %.
                var columns = acum.SerializedColumns.DeserializeFromJson(Array.Empty<SosAcumulatorColumn>());
                var columnValues = new string[columns.Length];

                for (var i = 0; i < columns.Length; i++)
                {
                    if (columns[i].ColumnName == column)
                    {
                        columnValues[i] = columnValue;
                    }
                    else
                    {
                        columnValues[i] = "%";
                    }
                }

                // Example: columns A, B, C with column B and value X give %:X:% and then %:X:%:%,
                // so any text may follow the last column segment. ColumnName is compared
                // case-sensitively; if no column matches, every segment is %. columnValue goes in
                // unescaped, so a % or _ inside it acts as a wildcard.
                var strValue = string.Join(':', columnValues) + ":%";
                parameters.Add(new SqlParameter("@p_Id", SqlDbType.NVarChar) { Value = strValue, Size = strValue.Length });
            }

            var result = new List<decimal>(32);
            EnsureConnectionOpenAsync().Wait();

            using (var cmd = CreateCommand(builder.ToString(), CommandType.Text, parameters.ToArray()))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Convert.ToDecimal takes whichever numeric SQL type the chosen column has.
                    result.Add(Convert.ToDecimal(reader.GetValue(0)));
                }
            }

            return result;
        }
    }
}
