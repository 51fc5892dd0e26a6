/*
 * Reads the distinct friendly names of agent tasks recorded for one tenant, using raw SQL against
 * [Agent].[TaskStatus] on top of the repository base for string-keyed TaskStatus entities.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Abp.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore.Repositories;

namespace Peltafen.Compliance.Agent
{
    public class TaskStatusRepository : ComplianceRepositoryBase<TaskStatus, string>
    {
        public TaskStatusRepository(IDbContextProvider<ComplianceDbContext> dbContextProvider)
            : base(dbContextProvider)
        { }


        /// <summary>
        /// The tenant id is checked by ThrowHelper before the connection is opened. GROUP BY yields
        /// each name once, in no guaranteed order, and the result is an empty array if the tenant
        /// has no rows.
        /// </summary>
        public async Task<string[]> GetAllAvailableTaskFriendlyNamesAsync(int? tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            await EnsureConnectionOpenAsync();

            List<string> taskFriendlyNames = new List<string>(32);

            var sql = @"select [TaskFriendlyName]
                                  from [Agent].[TaskStatus]
                                 where [TenantId] = @tid
                              group by [TaskFriendlyName]";

            var parameters = new[]
            {
                new SqlParameter("@tid", SqlDbType.Int) { Value = tenantId }
            };

            using (var cmd = CreateCommand(sql, CommandType.Text, parameters))
            {
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (reader.Read())
                    {
                        // GetString throws on a NULL value, so a row with no friendly name aborts
                        // the whole read.
                        taskFriendlyNames.Add(reader.GetString(0));
                    }
                }
            }

            return taskFriendlyNames.ToArray();
        }
    }
}
