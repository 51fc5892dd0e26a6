using System.Collections.Generic;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.Data
{
    public interface ISegmentService
    {
        int CountSegmentedData(int? tenantId, Segment segment);
        /// <summary>
        /// When true, the count is not narrowed by tenant. The same flag exists on
        /// GetSegmentedData. writable asks for a writable connection; the segment is read the same
        /// way either way, and the tenant predicate stays.
        /// </summary>
        int CountSegmentedData(int? tenantId, Segment segment, bool doNotAddTenantPredicate = false, bool writable = false);

        IEnumerable<IDataModel> GetSegmentedData(int? tenantId, Segment segment);
        IEnumerable<IDataModel> GetSegmentedData(int? tenantId, Segment segment, bool doNotAddTenantPredicate = false, bool writable = false);
    }
}
