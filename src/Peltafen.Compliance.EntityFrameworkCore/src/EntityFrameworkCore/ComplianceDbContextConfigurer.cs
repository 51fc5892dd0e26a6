using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// Points a ComplianceDbContext built outside the unit of work at a connection string or an
    /// open connection, with the provider the EF module uses (PostgreSQL).
    /// </summary>
    public static class ComplianceDbContextConfigurer
    {
        public static void Configure(DbContextOptionsBuilder<ComplianceDbContext> builder, string connectionString)
        {
            builder.UseNpgsql(connectionString);
        }

        public static void Configure(DbContextOptionsBuilder<ComplianceDbContext> builder, DbConnection connection)
        {
            builder.UseNpgsql(connection);
        }
    }
}
