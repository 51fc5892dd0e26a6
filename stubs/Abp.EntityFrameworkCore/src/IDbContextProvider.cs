// Stand-in for the Abp.EntityFrameworkCore package (not served here): the service that hands out
// the DbContext of the current unit of work.
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    /// <summary>Gives the <typeparamref name="TDbContext"/> of the current unit of work.</summary>
    public interface IDbContextProvider<TDbContext>
        where TDbContext : DbContext
    {
        TDbContext GetDbContext();

        Task<TDbContext> GetDbContextAsync();
    }
}
