using System;
using Abp.Timing;
using Peltafen.Compliance.Data.Rules;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// The risk period a rule looks back over; its code is one of the period kinds of the Sos
    /// accumulators (D, M, B, T, C, S, A).
    /// </summary>
    public class RuleRiskPeriod
    {
        public string PeriodoCode { get; set; }
    }

    public static class RuleRiskPeriodExtensions
    {
        extension(Rule rule)
        {
            /// <summary>
            /// A rule of this model holds no risk period: its period has no code, so the rule has
            /// no date limit.
            /// </summary>
            public RuleRiskPeriod RuleRiskPeriod => new RuleRiskPeriod();
        }
    }

    public static class PeriodHelper
    {
        /// <summary>
        /// The last and first moment of the current period of the given kind, as the Sos
        /// accumulators span them (day, month, two, three, four or six months, year); (null, null)
        /// for an unknown or missing code.
        /// </summary>
        public static (DateTime? To, DateTime? Fr) GetPeriodoToFr(string periodoCode)
        {
            var day = Clock.Now.Date;
            DateTime fr;
            DateTime to;
            switch (periodoCode)
            {
                case "D":
                    return (day.AddDays(1).AddSeconds(-1), day);
                case "A":
                    return (new DateTime(day.Year, 12, 31, 23, 59, 59), new DateTime(day.Year, 1, 1));
                case "M": case "B": case "T": case "C": case "S":
                    int months = periodoCode == "M" ? 1 : periodoCode == "B" ? 2 : periodoCode == "T" ? 3 : periodoCode == "C" ? 4 : 6;
                    fr = new DateTime(day.Year, (day.Month - 1) / months * months + 1, 1);
                    to = fr.AddMonths(months).AddSeconds(-1);
                    return (to, fr);
                default:
                    return (null, null);
            }
        }
    }
}
