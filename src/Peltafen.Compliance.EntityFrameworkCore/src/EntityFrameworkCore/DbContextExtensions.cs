using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    public static class DbContextExtensions
    {
        /// <summary>
        /// Stops tracking every entity of the context, so the next reads come from the database.
        /// </summary>
        public static void DetachAllEntities(this DbContext context)
        {
            foreach (var entry in context.ChangeTracker.Entries().ToList())
            {
                entry.State = EntityState.Detached;
            }
        }
    }
}
