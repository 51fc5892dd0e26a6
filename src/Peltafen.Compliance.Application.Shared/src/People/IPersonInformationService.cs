/*
 * Contract that fetches an InfoServiceResultSet for one person, with the tenant id passed
 * explicitly. It does not extend IApplicationService.
 */
using System.Threading.Tasks;
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.People
{
    public interface IPersonInformationService
    {
        Task<InfoServiceResultSet> GetPersonInformationAsync(int tenantId, long personId);
    }
}
