/*
 * Contract for a source of repositories: Caption labels it, and repositories are fetched one by
 * name or all at once for a tenant id that may be null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Data
{
    public interface IRepositoryProvider
    {
        string Caption { get; }

        Task<Repository> GetRepositoryAsync(int? tenantId, string name);
        Task<IEnumerable<Repository>> GetRepositoriesAsync(int? tenantId);
    }
}
