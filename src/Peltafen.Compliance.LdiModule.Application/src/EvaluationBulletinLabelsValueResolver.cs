/*
 * Fills the bulletin DTO's label array from the stored label text, which DeserializeLabels parses.
 */
using AutoMapper;
using System;
using Peltafen.Compliance.LdiModule.Evaluations;

namespace Peltafen.Compliance.LdiModule
{
    internal class EvaluationBulletinLabelsValueResolver : IValueResolver<EvaluationBulletin, EvaluationBulletinDto, string[]>
    {
        public string[] Resolve(EvaluationBulletin source, EvaluationBulletinDto destination, string[] destMember, ResolutionContext context)
        {
            if (source.Labels.IsPresent())
            {
                return source.Labels.DeserializeLabels();
            }

            // Absent labels give an empty array rather than null.
            return Array.Empty<string>();
        }
    }
}
