/*
 * Contract for gathering the files held for one user, returned asynchronously as a FileDto list.
 */
using System.Threading.Tasks;
using Abp;
using System.Collections.Generic;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Gdpr
{
    public interface IUserCollectedDataProvider
    {
        Task<List<FileDto>> GetFiles(UserIdentifier user);
    }
}
