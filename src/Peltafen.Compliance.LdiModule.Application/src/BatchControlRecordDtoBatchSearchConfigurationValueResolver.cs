/*
 * Rebuilds a BatchSearchConfiguration from the JSON text on a BatchControlRecord for its DTO,
 * yielding null when the text is absent or cannot be read.
 */
using AutoMapper;
using System.Text.Json;
using Peltafen.Compliance.LdiModule.Batch;

namespace Peltafen.Compliance.LdiModule
{
    internal class BatchControlRecordDtoBatchSearchConfigurationValueResolver : IValueResolver<BatchControlRecord, BatchControlRecordDto, BatchSearchConfiguration>
    {
        public BatchSearchConfiguration Resolve(BatchControlRecord source, BatchControlRecordDto destination, BatchSearchConfiguration destMember, ResolutionContext context)
        {
            if (source.SerializedSearchConfiguration.IsPresent())
            {
                try
                {
                    // No string enum converter is registered, so enum values written as names
                    // would throw and end in null.
                    return JsonSerializer.Deserialize<BatchSearchConfiguration>(source.SerializedSearchConfiguration);
                }
                catch { }
            }

            return null;
        }
    }
}
