/*
 * Contract for a source of segments, shaped like IRepositoryProvider: a Caption, one segment by
 * name, or all segments for a tenant id that may be null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Data
{
    public interface ISegmentProvider
    {
        string Caption { get; }

        Task<Segment> GetSegmentAsync(int? tenantId, string name);
        Task<IEnumerable<Segment>> GetSegmentsAsync(int? tenantId);
    }
}
