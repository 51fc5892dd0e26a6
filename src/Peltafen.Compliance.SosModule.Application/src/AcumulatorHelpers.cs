/*
 * Builds a text key for an accumulator from a column expression, a calendar period counted back
 * from a reference date, a configuration id and a tenant id. One static method rejects blank text
 * inputs, shifts the date back by offset periods, names that period with its year, and joins
 * everything into one string.
 */
using System;

namespace Peltafen.Compliance.SosModule
{
    public static class AcumulatorHelpers
    {
        public static string BuildAcumulatorIdForQuery(
            string columnsQuery,
            string periodKind,
            int offset,
            DateTime today,
            long acumulatorConfigId,
            int tenantId)
        {

            if (string.IsNullOrWhiteSpace(columnsQuery))
            {
                throw new ArgumentException($"'{nameof(columnsQuery)}' cannot be null or whitespace.", nameof(columnsQuery));
            }

            if (string.IsNullOrWhiteSpace(periodKind))
            {
                throw new ArgumentException($"'{nameof(periodKind)}' cannot be null or whitespace.", nameof(periodKind));
            }

            DateTime dateUsed;
            string periodQuery;
            // Kind codes are compared exactly and case-sensitively, so values such as "d" or "A"
            // fall through to the yearly branch.
            if ("D".Equals(periodKind))
            {
                // Offset counts whole periods backward, so a negative offset moves forward
                // instead.
                dateUsed = today.AddDays(offset * -1);
                periodQuery = $"D{dateUsed.Day:D2}:M{dateUsed.Month:D2}:{dateUsed.Year}";
            }
            else if ("M".Equals(periodKind))
            {
                dateUsed = today.AddMonths(offset * -1);
                periodQuery = $"M{dateUsed.Month:D2}:{dateUsed.Year}";
            }
            else if ("B".Equals(periodKind))
            {
                // For example, offset 1 from month 5 goes back two months to month 3, which lies
                // in bimester 2 and gives B2 with that year.
                dateUsed = today.AddMonths(offset * 2 * -1);
                var biMester = dateUsed.Month == 1 || dateUsed.Month == 2
                    ? "1"
                    : dateUsed.Month == 3 || dateUsed.Month == 4
                        ? "2"
                        : dateUsed.Month == 5 || dateUsed.Month == 6
                            ? "3"
                            : dateUsed.Month == 7 || dateUsed.Month == 8
                                ? "4"
                                : dateUsed.Month == 9 || dateUsed.Month == 10
                                    ? "5"
                                    : "6";
                periodQuery = $"B{biMester}:{dateUsed.Year}";
            }
            else if ("T".Equals(periodKind))
            {
                dateUsed = today.AddMonths(offset * 3 * -1);
                var trimester = dateUsed.Month >= 1 && dateUsed.Month < 4
                    ? "1"
                    : dateUsed.Month >= 4 && dateUsed.Month < 7
                        ? "2"
                        : dateUsed.Month >= 7 && dateUsed.Month < 10
                            ? "3"
                            : "4";
                periodQuery = $"T{trimester}:{dateUsed.Year}";
            }
            else if ("C".Equals(periodKind))
            {
                dateUsed = today.AddMonths(offset * 4 * -1);
                // The year splits into four-month blocks: months 1–4, 5–8 and 9–12 map to 1, 2 and
                // 3.
                var quater = dateUsed.Month >= 1 && dateUsed.Month < 5
                    ? "1"
                    : dateUsed.Month >= 5 && dateUsed.Month < 9
                        ? "2"
                        : "3";
                periodQuery = $"C{quater}:{dateUsed.Year}";
            }
            else if ("S".Equals(periodKind))
            {
                dateUsed = today.AddMonths(offset * 6 * -1);
                var semester = dateUsed.Month >= 1 && dateUsed.Month < 7
                    ? "1"
                    : "2";
                periodQuery = $"S{semester}:{dateUsed.Year}";
            }
            else
            {
                // Yearly keys carry only the year after going back offset years.
                dateUsed = today.AddYears(offset * -1);
                periodQuery = $"A:{dateUsed.Year}";
            }

            // The result is columnsQuery, the literal text " + '", then period, config id, '@',
            // tenant and a closing quote; columnsQuery "x" with config 7 and tenant 3 ends in
            // ":7@3'".
            return $"{columnsQuery} + ':{periodQuery}:{acumulatorConfigId}@{tenantId}'";
        }
    }
}
