using System.Collections.Generic;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.Data
{
    public interface ISegmentService
    {
        int CountSegmentedData(int? tenantId, Segment segment);
        /// <summary>
        /// When true, the count is not narrowed by tenant. The same flag exists on
        /// GetSegmentedData.
        /// </summary>
        int CountSegmentedData(int? tenantId, Segment segment, bool doNotAddTenantPredicate);

        IEnumerable<IDataModel> GetSegmentedData(int? tenantId, Segment segment);
        IEnumerable<IDataModel> GetSegmentedData(int? tenantId, Segment segment, bool doNotAddTenantPredicate);
    }
}
