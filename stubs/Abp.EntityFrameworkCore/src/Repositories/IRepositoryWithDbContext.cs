// Stand-in for the Abp.EntityFrameworkCore package (not served here): a repository that can give
// the DbContext it works on.
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Repositories
{
    public interface IRepositoryWithDbContext
    {
        DbContext GetDbContext();

        Task<DbContext> GetDbContextAsync();
    }
}
