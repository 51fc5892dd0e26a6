/*
 * Contract for repository lookups by name: whether a tenant's repository is served, its column
 * options, and the Type of its data service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Data
{
    public interface IRepositoryServices
    {
        Task<bool> DoesServiceRepositoryAsync(int? tenantId, string repositoryName);

        Task<IEnumerable<RepositoryColumnOptions>> GetColumnsOptionsAsync(int? tenantId, string repositoryName);

        /// <summary>
        /// Synchronous and without a tenant id, unlike the two calls above.
        /// </summary>
        Type GetRepositoryDataServiceType(string repositoryName);
    }
}
