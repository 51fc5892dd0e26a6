using Abp.Dependency;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents a service to discover repository information.
    /// </summary>
    public sealed class RepositoryDiscoverer
    {
        /// <summary>Determines whether a repository with the specified name or display name already exists.</summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="name">The name.</param>
        /// <param name="displayName">The display name.</param>
        /// <returns>True if there exist a repository with the specified identifier; false otherwise.</returns>
        /// <exception cref="ArgumentException">
        /// name
        /// or
        /// displayName
        /// </exception>
        public async Task<bool> ExistsRepositoryWithNameOrDisplayNameAsync(int? tenantId, string name, string displayName)
        {
            // A blank name throws before any provider is resolved.
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Argument name is null or empty!");
            if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Argument displayName is null or empty!");
            // Resolves every registered provider; each is released in the finally block whatever
            // happens.
            IRepositoryProvider[] providers = IocManager.Instance.ResolveAll<IRepositoryProvider>();
            try
            {
                // Stops at the first match and returns early; the finally block still releases the
                // providers.
                foreach (IRepositoryProvider provider in providers)
                {
                    // Name is compared case-sensitively, but DisplayName ignores case, so "Sales"
                    // and "sales" count as the same display name.
                    foreach (Repository repository in await provider.GetRepositoriesAsync(tenantId))
                        if (string.Equals(repository.Name, name) || string.Equals(repository.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            finally
            {
                // Providers are released in reverse order of resolution.
                for (int i = providers.Length - 1; i >= 0; i--) IocManager.Instance.Release(providers[i]);
            }

            return false;
        }

        /// <summary>
        /// Finds the repository with the specified name.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="name">The name.</param>
        /// <returns>The repository with the specified name; otherwise null.</returns>
        /// <exception cref="ArgumentException">name</exception>
        public async Task<Repository> FindAsync(int? tenantId, string name)
        {
            // A blank name throws.
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Argument name is null or empty!");
            IRepositoryProvider[] providers = IocManager.Instance.ResolveAll<IRepositoryProvider>();
            try
            {
                // Providers are asked in resolution order and the first non-null result wins.
                foreach (IRepositoryProvider provider in providers)
                {
                    Repository repository = await provider.GetRepositoryAsync(tenantId, name);
                    if (repository != null) return repository;
                }
            }
            finally
            {
                // Providers are released even when a lookup throws.
                for (int i = providers.Length - 1; i >= 0; i--) IocManager.Instance.Release(providers[i]);
            }

            return null;
        }

        /// <summary>
        /// Gets the repositories.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <returns></returns>
        public async Task<Repository[]> GetRepositoriesAsync(int? tenantId)
        {
            // Capacity of 1024 is only a pre-sizing hint; the list still grows past it.
            System.Collections.Generic.List<Repository> repositories = new System.Collections.Generic.List<Repository>(1024);
            IRepositoryProvider[] providers = IocManager.Instance.ResolveAll<IRepositoryProvider>();
            try
            {
                foreach (IRepositoryProvider provider in providers)
                {
                    // Every provider is awaited one after another, with no parallel calls.
                    foreach (Repository repo in await provider.GetRepositoriesAsync(tenantId))
                    {
                        // The first provider to return a name keeps it, and later duplicates are
                        // dropped; the check is linear, so the total cost is quadratic in the
                        // repository count.
                        if (!repositories.Any(x => x.Name == repo.Name)) repositories.Add(repo);
                    }
                }
            }
            finally
            {
                // Providers are released even when enumeration throws.
                for (int i = providers.Length - 1; i >= 0; i--) IocManager.Instance.Release(providers[i]);
            }

            // Returns an empty array when there are no providers or no repositories.
            return repositories.ToArray();
        }
    }
}
