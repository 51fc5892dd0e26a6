// Stand-in for the Abp.EntityFrameworkCore package (not served here): GetDbContext/GetDbContextAsync
// on a unit of work.
using System;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Uow
{
    public static class UnitOfWorkExtensions
    {
        /// <summary>
        /// The unit of work's <typeparamref name="TDbContext"/> (one per context type and connection
        /// string), created on first use. With <paramref name="tenantId"/> the connection string is
        /// resolved for that tenant.
        /// </summary>
        public static TDbContext GetDbContext<TDbContext>(this IActiveUnitOfWork unitOfWork, int? tenantId = null)
            where TDbContext : DbContext
        {
            return AsEfCoreUnitOfWork(unitOfWork).GetOrCreateDbContext<TDbContext>(tenantId);
        }

        public static Task<TDbContext> GetDbContextAsync<TDbContext>(this IActiveUnitOfWork unitOfWork)
            where TDbContext : DbContext
        {
            return Task.FromResult(AsEfCoreUnitOfWork(unitOfWork).GetOrCreateDbContext<TDbContext>());
        }

        private static EfCoreUnitOfWork AsEfCoreUnitOfWork(IActiveUnitOfWork unitOfWork)
        {
            if (unitOfWork == null)
            {
                throw new ArgumentNullException(nameof(unitOfWork));
            }

            if (unitOfWork is not EfCoreUnitOfWork efCoreUnitOfWork)
            {
                throw new ArgumentException("unitOfWork is not of type " + typeof(EfCoreUnitOfWork).FullName, nameof(unitOfWork));
            }

            return efCoreUnitOfWork;
        }
    }
}
