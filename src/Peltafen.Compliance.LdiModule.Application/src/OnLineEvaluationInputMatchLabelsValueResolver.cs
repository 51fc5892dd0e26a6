/*
 * Fills the labels of an online evaluation input match from the stored label text, falling back to
 * an empty array.
 */
using AutoMapper;
using System;
using Peltafen.Compliance.LdiModule.Evaluations;

namespace Peltafen.Compliance.LdiModule
{
    internal class OnLineEvaluationInputMatchLabelsValueResolver : IValueResolver<EvaluationMatch, Search.OnLineEvaluationInputMatch, string[]>
    {
        public string[] Resolve(EvaluationMatch source, Search.OnLineEvaluationInputMatch destination, string[] destMember, ResolutionContext context)
        {
            // Absent labels give an empty array, matching the evaluation transfer object.
            if (source.Labels.IsPresent())
            {
                // Parsing is left to DeserializeLabels, and no exception is caught here.
                return source.Labels.DeserializeLabels();
            }

            return Array.Empty<string>();
        }
    }
}
