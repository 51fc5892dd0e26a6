/*
 * Gives the EvaluationMatch DTO its labels array, parsed by DeserializeLabels from the stored
 * label text.
 */
using AutoMapper;
using System;
using Peltafen.Compliance.LdiModule.Evaluations;

namespace Peltafen.Compliance.LdiModule
{
    internal class EvaluationMatchLabelsValueResolver : IValueResolver<EvaluationMatch, EvaluationMatchDto, string[]>
    {
        public string[] Resolve(EvaluationMatch source, EvaluationMatchDto destination, string[] destMember, ResolutionContext context)
        {
            if (source.Labels.IsPresent())
            {
                return source.Labels.DeserializeLabels();
            }

            // The result is an empty array, not null, when no labels are present.
            return Array.Empty<string>();
        }
    }
}
