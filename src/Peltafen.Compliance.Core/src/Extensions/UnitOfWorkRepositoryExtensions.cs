using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Peltafen.Compliance.Extensions
{
    public static class UnitOfWorkRepositoryExtensions
    {
        /// <summary>
        /// The repository of <typeparamref name="TEntity"/>; it works inside the given (current)
        /// unit of work.
        /// </summary>
        public static IRepository<TEntity, long> GetRepo<TEntity>(this IActiveUnitOfWork unitOfWork)
            where TEntity : class, IEntity<long>
        {
            return IocManager.Instance.Resolve<IRepository<TEntity, long>>();
        }
    }
}
