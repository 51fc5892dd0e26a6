/*
 * Declares a service that returns segment options for a categories string.
 */
using Abp.Application.Services;
using Peltafen.Compliance.Data.Segments;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Data
{
    public interface ISegmentApplicationService : IApplicationService
    {
        Task<Segment[]> GetSegmentOptions(string categories);
    }
}
