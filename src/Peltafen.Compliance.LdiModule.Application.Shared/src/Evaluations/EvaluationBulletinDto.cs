/*
 * Carries one bulletin, linked back to its evaluation by EvaluationId, with optional country and
 * year.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// A bulletin registered with an evaluation.
    /// </summary>
    public class EvaluationBulletinDto : EntityDto<long>
    {
        public long EvaluationId { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// CountryId and Year are nullable, so either may be absent for a bulletin.
        /// </summary>
        public int? CountryId { get; set; }

        public HostBulletinsCountryDto Country { get; set; }

        public string Region { get; set; }

        public int? Year { get; set; }

        public string Highlighting { get; set; }

        public string[] Labels { get; set; }
    }
}
