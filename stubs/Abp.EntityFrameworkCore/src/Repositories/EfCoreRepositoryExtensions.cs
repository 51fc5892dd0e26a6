// Stand-in for the Abp.EntityFrameworkCore package (not served here): GetDbContext/GetDbContextAsync
// on a repository.
using System;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Reflection;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Repositories
{
    public static class EfCoreRepositoryExtensions
    {
        public static DbContext GetDbContext<TEntity, TPrimaryKey>(this IRepository<TEntity, TPrimaryKey> repository)
            where TEntity : class, IEntity<TPrimaryKey>
        {
            return AsRepositoryWithDbContext(repository).GetDbContext();
        }

        public static Task<DbContext> GetDbContextAsync<TEntity, TPrimaryKey>(this IRepository<TEntity, TPrimaryKey> repository)
            where TEntity : class, IEntity<TPrimaryKey>
        {
            return AsRepositoryWithDbContext(repository).GetDbContextAsync();
        }

        private static IRepositoryWithDbContext AsRepositoryWithDbContext(object repository)
        {
            if (ProxyHelper.UnProxy(repository) is IRepositoryWithDbContext repositoryWithDbContext)
            {
                return repositoryWithDbContext;
            }

            throw new ArgumentException("Given repository does not implement " + typeof(IRepositoryWithDbContext).AssemblyQualifiedName, nameof(repository));
        }
    }
}
