/*
 * Builds SQL fragments that let compliance rules compare against per-period accumulator figures. A
 * rule predicate's column expression names an accumulator configuration, a period kind, a column,
 * an offset and an optional offset type. ProcessAcumulatorRulePredicate parses it, fetches the
 * tenant's configuration through a lazily filled per-instance cache, and has BuildAcumulatorIdTerm
 * produce a SQL expression for the accumulator row key. For "R" offsets,
 * ComputeRangeStartAndEndOfPeriod bounds a SUM over several period rows; otherwise a single row is
 * read by exact key. The resulting subquery is the left side of a column or value predicate.
 */
using Abp.Timing;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Parametrization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// The only state this class adds is the per-tenant configuration cache, so loaded
    /// configurations live as long as the service instance.
    /// </summary>
    public abstract class SosSegmentedInfoServiceBase : SegmentedInfoServiceBase
    {
        // In memory cache of acumulator configurations by tenant.
        private readonly Dictionary<int, List<SosAcumulatorConfiguration>> _acumulatorConfigurationCache = new(64);

        /// <summary>
        /// Returns SQL text evaluated per row of the operation alias, yielding a key shaped
        /// "&lt;col&gt;:...[:&lt;PersonId&gt;]:&lt;period&gt;:&lt;acumId&gt;@&lt;tenantId&gt;";
        /// with offset type "P" the period part is concrete, with any other type it ends in a "%"
        /// wildcard meant for LIKE.
        /// </summary>
        protected static string BuildAcumulatorIdTerm(
            SosAcumulatorConfiguration acum,
            DatabaseObject? operation,
            DateTime today,
            string periodKind,
            string offsetType,
            int offset
        )
        {
            string append;
            SosAcumulatorColumn[] columns = acum.SerializedColumns.DeserializeFromJson(Array.Empty<SosAcumulatorColumn>());
            // Capacity leaves room for the PersonId part.
            List<string> selected = new(columns.Length + 2);

            // Each value is cast to text, ':' becomes '-' so values cannot add separators to the
            // key, and NULL becomes '?'.
            foreach (SosAcumulatorColumn column in columns)
                selected.Add($"coalesce(replace(cast([{operation?.Alias}].[{EscapeIdentifier(column.ColumnName)}] as nvarchar(128)), ':', '-'), '?')");

            // When PersonId is skipped at least one configured column must remain, otherwise the
            // key would have no column part; the message is user-facing Spanish text.
            if (acum.SkipPersonId)
            {
                if (selected.Count == 0)
                    throw new InvalidOperationException($"La configuración del acumulador {acum.Name} es inválida. Está configurado para omitir a la persona pero no tiene columnas opcionales seleccionadas.");
            }
            else
                selected.Add($"coalesce(cast([{operation?.Alias}].[PersonId] as nvarchar(20)), '?')");

            DateTime dt;

            // Period kinds are compared case-sensitively: D, M, B, T, C and S, while any other
            // value, null included, falls through to the yearly "A" branch. Offset counts periods
            // back from today, so 0 is the current period.
            if ("D".Equals(periodKind))
            {
                dt = today.AddDays(offset * -1);
                append = "P".Equals(offsetType, StringComparison.OrdinalIgnoreCase) ? $"D{dt.Day:D2}:M{dt.Month:D2}:{dt.Year}" : "D%";
            }
            else
                if ("M".Equals(periodKind))
                {
                    dt = today.AddMonths(offset * -1);
                    append = "P".Equals(offsetType, StringComparison.OrdinalIgnoreCase) ? $"M{dt.Month:D2}:{dt.Year}" : "M%";
                }
                else
                    if ("B".Equals(periodKind))
                    {
                        // The offset is scaled to two months per step; the bimester is
                        // (month+1)/2, e.g. today in month 5 with offset 1 lands in month 3,
                        // giving "B2:<year>".
                        dt = today.AddMonths(offset * 2 * -1);
                        string bi = dt.Month switch
                        {
                            1 or 2 => "1",
                            3 or 4 => "2",
                            5 or 6 => "3",
                            7 or 8 => "4",
                            9 or 10 => "5",
                            _ => "6",
                        };
                        append = "P".Equals(offsetType, StringComparison.OrdinalIgnoreCase) ? $"B{bi}:{dt.Year}" : "B%";
                    }
                    else
                        if ("T".Equals(periodKind))
                        {
                            // Quarters group months 1-3, 4-6, 7-9 and 10-12; today in month 8 with
                            // offset 1 lands in month 5, giving "T2:<year>".
                            dt = today.AddMonths(offset * 3 * -1);
                            string t = dt.Month switch
                            {
                                >= 1 and < 4 => "1",
                                >= 4 and < 7 => "2",
                                >= 7 and < 10 => "3",
                                _ => "4",
                            };
                            append = "P".Equals(offsetType, StringComparison.OrdinalIgnoreCase) ? $"T{t}:{dt.Year}" : "T%";
                        }
                        else
                            if ("C".Equals(periodKind))
                            {
                                // Four-month blocks are 1-4, 5-8 and 9-12; today in month 2 with
                                // offset 1 lands in month 10 of the prior year, and since the year
                                // comes from dt the key reads "C3:<prior year>".
                                dt = today.AddMonths(offset * 4 * -1);
                                string c = dt.Month switch
                                {
                                    >= 1 and < 5 => "1",
                                    >= 5 and < 9 => "2",
                                    _ => "3",
                                };
                                append = "P".Equals(offsetType, StringComparison.OrdinalIgnoreCase) ? $"C{c}:{dt.Year}" : "C%";
                            }
                            else
                                if ("S".Equals(periodKind))
                                {
                                    dt = today.AddMonths(offset * 6 * -1);
                                    // Months 1-6 form half 1, the rest half 2.
                                    string s = dt.Month is >= 1 and < 7 ? "1" : "2";
                                    append = "P".Equals(offsetType, StringComparison.OrdinalIgnoreCase) ? $"S{s}:{dt.Year}" : "S%";
                                }
                                else
                                {
                                    // Yearly fallback used for "A" and for any unrecognised period
                                    // kind.
                                    dt = today.AddYears(offset * -1);
                                    append = "P".Equals(offsetType, StringComparison.OrdinalIgnoreCase) ? $"A:{dt.Year}" : "A%";
                                }
            // Column parts are joined with a SQL "+ ':' +", cast to nvarchar(2048), then given the
            // literal suffix holding period, configuration id and tenant id, so keys of different
            // accumulators or tenants differ.
            return $"cast({string.Join(" + ':' + ", selected)} as nvarchar(2048)) + ':{append}:{acum.Id}@{acum.TenantId}'";
        }

        /// <summary>
        /// Range used for "R" offsets: start is the first day of the period lying offset periods
        /// back, end is today at 23:59:59. Example: "T", today in month 8, offset 1 gives a start
        /// on April 1 and so spans two quarters. For "D" start is simply today minus offset days.
        /// </summary>
        protected static (DateTime StartOfPeriod, DateTime EndOfPeriod) ComputeRangeStartAndEndOfPeriod(
            DateTime today,
            string periodKind,
            int offset
        )
        {
            // End is rebuilt from today's date parts, so any time component in today is dropped.
            DateTime start, end = new(today.Year, today.Month, today.Day, 23, 59, 59);

            if ("D".Equals(periodKind))
                start = today.AddDays(offset * -1);
            else
                if ("M".Equals(periodKind))
                {
                    start = today.AddMonths(offset * -1);
                    start = new(start.Year, start.Month, 1);
                }
                else
                    if ("B".Equals(periodKind))
                    {
                        start = today.AddMonths(offset * 2 * -1);
                        start = start.Month switch
                        {
                            1 or 2 => new(start.Year, 1, 1),
                            3 or 4 => new(start.Year, 3, 1),
                            5 or 6 => new(start.Year, 5, 1),
                            7 or 8 => new(start.Year, 7, 1),
                            9 or 10 => new(start.Year, 9, 1),
                            _ => new(start.Year, 11, 1),
                        };
                    }
                    else
                        if ("T".Equals(periodKind))
                        {
                            start = today.AddMonths(offset * 3 * -1);
                            start = start.Month switch
                            {
                                >= 1 and < 4 => new(start.Year, 1, 1),
                                >= 4 and < 7 => new(start.Year, 4, 1),
                                >= 7 and < 10 => new(start.Year, 7, 1),
                                _ => new(start.Year, 10, 1),
                            };
                        }
                        else
                            if ("C".Equals(periodKind))
                            {
                                start = today.AddMonths(offset * 4 * -1);
                                start = start.Month switch
                                {
                                    >= 1 and < 5 => new(start.Year, 1, 1),
                                    >= 5 and < 9 => new(start.Year, 5, 1),
                                    _ => new(start.Year, 9, 1),
                                };
                            }
                            else
                                if ("S".Equals(periodKind))
                                {
                                    start = today.AddMonths(offset * 6 * -1);
                                    start = start.Month is >= 1 and < 7 ? new(start.Year, 1, 1) : new(start.Year, 7, 1);
                                }
                                else
                                {
                                    start = today.AddYears(offset * -1);
                                    start = new(start.Year, 1, 1);
                                }
            return (start, end);
        }

        /// <summary>
        /// Only the exact, case-sensitive name "Count" is integral; every other accumulator column
        /// is treated as decimal.
        /// </summary>
        protected static DataType GetAcumulatorColumnDataType(string columnName)
        {
            return "Count".Equals(columnName) ? DataType.Integer : DataType.Decimal;
        }

        /// <summary>
        /// Doubles ']' so the name can sit inside [...] in T-SQL; null becomes an empty name.
        /// </summary>
        private static string EscapeIdentifier(string? name)
        {
            return (name ?? "").Replace("]", "]]");
        }

        /// <summary>
        /// tenantId must have a value, since .Value on null throws. The first call for a tenant
        /// loads all its configurations untracked in one query; later calls read only the cache, so
        /// configurations added afterwards are not seen by this instance. An unknown id throws.
        /// </summary>
        protected SosAcumulatorConfiguration GetAcumulatorConfiguration(int? tenantId, long id)
        {
            if (!_acumulatorConfigurationCache.ContainsKey(tenantId!.Value))
            {
                ComplianceDbContext db = DbContextProvider.GetDbContext();
                _acumulatorConfigurationCache[tenantId.Value] = db.SosAcumulatorConfiguration
                                                                  .AsNoTracking()
                                                                  .Where(x => x.TenantId == tenantId)
                                                                  .ToList()
                                                                  ;
            }
            SosAcumulatorConfiguration? acum = _acumulatorConfigurationCache[tenantId.Value].FirstOrDefault(x => x.Id == id);
            return acum ?? throw new InvalidOperationException($"Acumulator configuration not found: '{id}'.");
        }

        protected Task<SosAcumulatorConfiguration> GetAcumulatorConfigurationAsync(int? tenantId, long id)
        {
            // GetAcumulatorConfiguration runs before Task.FromResult, so a missing configuration
            // throws from this call itself rather than through a faulted task.
            return Task.FromResult(GetAcumulatorConfiguration(tenantId, id));
        }

        /// <summary>
        /// The column expression has the form "acumId:periodKind:column:offset[:offsetType]"; e.g.
        /// "12:M:Count:1" means configuration 12, monthly, the Count column, one month back, with
        /// the default "P" exact-key lookup.
        /// </summary>
        protected Predicate ProcessAcumulatorRulePredicate(
            int tenantId,
            long personId,
            DatabaseObject? operation,
            RulePredicate rulePredicate,
            Segment? segment
        )
        {
            // A null expression becomes empty, splits into one term and is rejected below.
            string[] terms = (rulePredicate.ColumnExpression ?? "").Split(':');

            if (terms.Length < 4)
                throw new InvalidOperationException($"Invalid column expression for column: '{rulePredicate.ColumnName}'.");

            string acumId = terms[0];
            string periodKind = terms[1];
            string column = terms[2];
            string offset = terms[3];
            string offsetType = terms.Length > 4 ? terms[4] : "P";
            // Parse results are ignored: a non-numeric id becomes 0 and a non-numeric offset
            // becomes 0, the current period.
            _ = long.TryParse(acumId, out long id);
            _ = int.TryParse(offset, out int os);
            // One date-only value feeds both the key and the range, so they refer to the same
            // periods.
            DateTime today = Clock.Now.Date;
            string acumIdTerm = BuildAcumulatorIdTerm(GetAcumulatorConfiguration(tenantId, id), operation, today, periodKind, offsetType, os);
            string selection;
            DataType dataType = GetAcumulatorColumnDataType(column);

            // For "R" the key has a wildcard period (offset type is not "P"), and the column is
            // summed over matching rows whose periods lie in the range, written as style-20
            // "yyyy-mm-dd hh:mi:ss" literals. Otherwise one row is read by exact key. Both forms
            // also require the operation's AcumulatorInfo JSON array to hold exactly one matching
            // acumulatorId, and need operation non-null.
            if ("R".Equals(offsetType, StringComparison.OrdinalIgnoreCase))
            {
                (DateTime StartOfPeriod, DateTime EndOfPeriod) period = ComputeRangeStartAndEndOfPeriod(today, periodKind, os);
                selection = $@"(SELECT SUM([{EscapeIdentifier(column)}]) FROM [Sos].[Acumulator]
                           WHERE [Id] LIKE {acumIdTerm}
                             AND [StartOfPeriod] >= CONVERT(datetime2, '{period.StartOfPeriod.Year}-{period.StartOfPeriod.Month:D2}-{period.StartOfPeriod.Day:D2} {period.StartOfPeriod.Hour:D2}:{period.StartOfPeriod.Minute:D2}:{period.StartOfPeriod.Second:D2}', 20)
                             AND [EndOfPeriod] <= CONVERT(datetime2, '{period.EndOfPeriod.Year}-{period.EndOfPeriod.Month:D2}-{period.EndOfPeriod.Day:D2} {period.EndOfPeriod.Hour:D2}:{period.EndOfPeriod.Minute:D2}:{period.EndOfPeriod.Second:D2}', 20)
                             AND (SELECT COUNT(1) FROM OPENJSON([{operation!.Alias}].[AcumulatorInfo], '$')
                                                  WITH (acumulatorId nvarchar(2048) '$.acumulatorId')
                                                 WHERE (acumulatorId LIKE {acumIdTerm})) = 1)"
                       .RemoveSpaces();
            }
            else
                selection = $@"(SELECT [{EscapeIdentifier(column)}] FROM [Sos].[Acumulator]
                           WHERE [Id] = {acumIdTerm}
                             AND (SELECT COUNT(1) FROM OPENJSON([{operation!.Alias}].[AcumulatorInfo], '$')
                                                  WITH (acumulatorId nvarchar(2048) '$.acumulatorId')
                                                 WHERE (acumulatorId = {acumIdTerm})) = 1)"
                       .RemoveSpaces();

            // A Column result makes the rule compare against another column; any other result is
            // used as a typed literal.
            object? value = GetValueForRulePredicate(tenantId, personId, segment, dataType, rulePredicate);

            return value is Column c
                 ? new SqlColumnPredicate(rulePredicate.Relation, selection, rulePredicate.Comparison.ToComparisonOperator(), c, false)
                 : new SqlValuePredicate(rulePredicate.Relation, selection, dataType, rulePredicate.Comparison.ToComparisonOperator(), value!, "Value", false);
        }
    }
}
