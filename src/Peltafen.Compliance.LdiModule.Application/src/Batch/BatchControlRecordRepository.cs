/*
 * Totals the people counts of one tenant's batch control records created within a time window,
 * using raw SQL on the repository's own connection. The method opens the connection, binds typed
 * parameters, runs one aggregate select and copies its three sums into a usage object, defaulting
 * each to zero.
 */
using Abp.EntityFrameworkCore;
using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore.Repositories;
using Peltafen.Compliance.LdiModule.Usage;
using Microsoft.Data.SqlClient;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlRecordRepository : ComplianceRepositoryBase<ServiceUsage, long>
    {
        public BatchControlRecordRepository(IDbContextProvider<ComplianceDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
        }

        public async Task<LdiPortfolioBatchControlUsage> GetServiceUsageAsync(int tenantId, DateTime f, DateTime t)
        {
            // A data reader needs an open connection, and the command below runs directly on it.
            await EnsureConnectionOpenAsync();

            // BETWEEN includes both ends, so a record created exactly at t still counts.
            string commandText = @"select sum(TotalPeople) , sum(TotalEvaluatedPeople), sum(TotalSkippedPeople)
                                  from [Ldi].[BatchControlRecord] 
                                 where [CreatedOnUtc] between @f and @t 
                                   and [TenantId] = @tid";

            var parameters = new[]
            {
                new SqlParameter("@tid", SqlDbType.Int) {Value = tenantId},
                new SqlParameter("@f", SqlDbType.DateTime) {Value = f},
                new SqlParameter("@t", SqlDbType.DateTime) {Value = t}
            };

            LdiPortfolioBatchControlUsage result = new LdiPortfolioBatchControlUsage();

            using (var command = CreateCommand(commandText, CommandType.Text, parameters))
            {
                using var reader = await command.ExecuteReaderAsync();
                // An aggregate without GROUP BY returns exactly one row, so this loop runs once.
                while (reader.Read())
                {
                    // SUM over no matching rows gives NULL, so a tenant with no records in range
                    // yields 0, 0 and 0.
                    result.TotalPeople = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                    result.TotalEvaluatedPeople = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                    result.TotalSkippedPeople = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                }
            }

            return result;
        }
    }
}
