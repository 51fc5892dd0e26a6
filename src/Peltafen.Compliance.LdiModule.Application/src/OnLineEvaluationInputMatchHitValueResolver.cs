/*
 * Restores the Hit stored as JSON on an EvaluationMatch for an online evaluation input match. It
 * returns null when the text is absent or cannot be deserialized.
 */
using AutoMapper;
using System.Text.Json;
using Peltafen.Compliance.LdiModule.Evaluations;
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule
{
    internal class OnLineEvaluationInputMatchHitValueResolver : IValueResolver<EvaluationMatch, Search.OnLineEvaluationInputMatch, Hit>
    {
        public Hit Resolve(EvaluationMatch source, Search.OnLineEvaluationInputMatch destination, Hit destMember, ResolutionContext context)
        {
            if (source.SerializedResponseDocument.IsPresent())
            {
                try
                {
                    // Default options apply here: property names match case-sensitively and no
                    // string enum converter is registered.
                    return JsonSerializer.Deserialize<Hit>(source.SerializedResponseDocument);
                }
                catch { }
            }

            return null;
        }
    }
}
