// Stand-in for the Abp.EntityFrameworkCore package (not served here): IDbContextProvider that takes
// the DbContext from the current (EF Core) unit of work.
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Uow
{
    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext>
        where TDbContext : DbContext
    {
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;

        public UnitOfWorkDbContextProvider(ICurrentUnitOfWorkProvider currentUnitOfWorkProvider)
        {
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
        }

        public TDbContext GetDbContext()
        {
            return _currentUnitOfWorkProvider.Current.GetDbContext<TDbContext>();
        }

        public Task<TDbContext> GetDbContextAsync()
        {
            return _currentUnitOfWorkProvider.Current.GetDbContextAsync<TDbContext>();
        }
    }
}
