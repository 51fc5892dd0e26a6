/*
 * Reads the stored response document of an EvaluationMatch back into a Hit for the match DTO. It
 * returns null if the text is absent or deserialization throws.
 */
using AutoMapper;
using System.Text.Json;
using Peltafen.Compliance.LdiModule.Evaluations;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule
{
    internal class EvaluationMatchHitValueResolver : IValueResolver<EvaluationMatch, EvaluationMatchDto, Hit>
    {
        public Hit Resolve(EvaluationMatch source, EvaluationMatchDto destination, Hit destMember, ResolutionContext context)
        {
            if (source.SerializedResponseDocument.IsPresent())
            {
                try
                {
                    // A JSON literal null also deserializes to null here.
                    return JsonSerializer.Deserialize<Hit>(source.SerializedResponseDocument);
                }
                catch { }
            }

            return null;
        }
    }
}
