// Stand-in for the Z.EntityFramework.Plus package (not served here): the batch delete that
// ABP's BatchDeleteAsync hands on to, run as one DELETE statement through EF Core's own
// ExecuteDeleteAsync.
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Plus
{
    /// <summary>
    /// Deletes the rows a query selects straight in the database, without loading them.
    /// </summary>
    public static class BatchDeleteExtensions
    {
        /// <summary>
        /// Deletes every row the query selects (its filters, the global query filters included)
        /// and returns how many rows went away.
        /// </summary>
        public static Task<int> DeleteAsync<T>(this IQueryable<T> query)
            where T : class
        {
            return query.ExecuteDeleteAsync();
        }
    }
}
