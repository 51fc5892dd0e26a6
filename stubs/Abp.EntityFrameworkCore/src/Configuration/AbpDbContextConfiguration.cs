// Stand-in for the Abp.EntityFrameworkCore package (not served here): what the action given to
// AddDbContext receives when a DbContext is created (connection string or connection, options builder).
using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Configuration
{
    public class AbpDbContextConfiguration<TDbContext>
        where TDbContext : DbContext
    {
        public string ConnectionString { get; internal set; }

        /// <summary>Set when the context must share the connection of another context of the same unit of work.</summary>
        public DbConnection ExistingConnection { get; internal set; }

        public DbContextOptionsBuilder<TDbContext> DbContextOptions { get; }

        public AbpDbContextConfiguration(string connectionString, DbConnection existingConnection)
        {
            ConnectionString = connectionString;
            ExistingConnection = existingConnection;
            DbContextOptions = new DbContextOptionsBuilder<TDbContext>();
        }
    }
}
