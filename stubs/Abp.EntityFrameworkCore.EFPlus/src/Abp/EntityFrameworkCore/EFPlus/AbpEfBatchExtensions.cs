// Stand-in for ABP's Abp.EntityFrameworkCore.EFPlus package (not served here): batch delete on
// a repository, run on the repository's GetAll() query (which carries ABP's data filters, such
// as tenant and soft delete) and the Z.EntityFramework.Plus stand-in's DeleteAsync.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Z.EntityFramework.Plus;

namespace Abp.EntityFrameworkCore.EFPlus
{
    /// <summary>
    /// Batch operations on ABP repositories that go straight to the database.
    /// </summary>
    public static class AbpEfBatchExtensions
    {
        /// <summary>
        /// Deletes, in one statement, the rows of the repository's filtered query that match
        /// <paramref name="predicate"/>, and returns how many rows went away.
        /// </summary>
        public static Task<int> BatchDeleteAsync<TEntity, TPrimaryKey>(
            this IRepository<TEntity, TPrimaryKey> repository,
            Expression<Func<TEntity, bool>> predicate)
            where TEntity : class, IEntity<TPrimaryKey>
        {
            return repository.GetAll().Where(predicate).DeleteAsync();
        }
    }
}
