/*
 * Reads, with raw parameterized SQL, the distinct event name and type pairs of workflow instances
 * that still have a non-closed job in a given organization unit, to fill inbox filters. The leader
 * variant covers every such job in the unit. The user variant keeps only jobs assigned to that
 * user, or assigned to nobody and not flagged for the manager. Both open the context's connection
 * first, then build the command through the base repository and read the rows into NameValue
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.MultiTenancy;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore.Repositories;
using Peltafen.Compliance.MultiTenancy;
using Microsoft.Data.SqlClient;
using Abp;
using System.Reflection.PortableExecutable;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// Instances are keyed by string; the base class supplies the connection and command helpers
    /// used below.
    /// </summary>
    public class WorkflowInstanceRepository : ComplianceRepositoryBase<WorkflowInstance, string>
    {
        public WorkflowInstanceRepository(IDbContextProvider<ComplianceDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
        }

        #region GetAvailableEventTypesForFilteringLeaderInboxAsync()

        public async Task<List<NameValue>> GetAvailableEventTypesForFilteringLeaderInboxAsync(long organizationUnitId)
        {
            // The command runs on the context's own connection, which has to be open before
            // ExecuteReaderAsync.
            await this.EnsureConnectionOpenAsync();

            // NOLOCK reads the instance table without taking shared locks, and RECOMPILE builds a
            // plan for each run from the actual unit id. An instance whose jobs are all closed
            // yields no entry, and DISTINCT collapses repeated name/type pairs.
            var command_text = @"SELECT DISTINCT [EventName], [EventType]
                                  FROM [Workflows].[WorkflowInstance] WITH (NOLOCK)
                                 WHERE [Id] IN (SELECT [InstanceId] FROM [Workflows].[Job]
                                                 WHERE [AssignedOUId] = @p_AssignedOUId 
                                                   AND [State] <> 'Closed')
                                OPTION (RECOMPILE)";

            var parameters = new SqlParameter[]
            {
                new SqlParameter("@p_AssignedOUId", SqlDbType.BigInt) { Value = organizationUnitId }
            };

            // 32 is only a starting capacity; the list grows past it when more pairs come back.
            var eventTypes = new List<NameValue>(32);
            using (var command = this.CreateCommand(command_text, CommandType.Text, parameters))
            {
                using (DbDataReader reader = await command.ExecuteReaderAsync())
                {
                    while (reader.Read())
                    {
                        // Rows where either column is NULL are dropped, so each returned pair has
                        // both a name (EventName) and a value (EventType).
                        if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                        {
                            eventTypes.Add(new NameValue(reader.GetString(0), reader.GetString(1)));
                        }
                    }
                }
            }

            return eventTypes;
        }

        #endregion

        #region GetAvailableEventTypesForFilteringUserInboxAsync()

        /// <summary>
        /// Same result shape as the leader query, but limited to jobs one user would see in the
        /// given unit.
        /// </summary>
        public async Task<List<NameValue>> GetAvailableEventTypesForFilteringUserInboxAsync(long organizationUnitId, long userId)
        {
            await this.EnsureConnectionOpenAsync();

            // With a user id of 7, a job whose AssignedUserId is 7 counts, and so does one with a
            // NULL AssignedUserId and AssignedToManager 0. A job assigned to user 9 does not
            // count, nor does an unassigned job flagged for the manager.
            var command_text = @"SELECT DISTINCT [EventName], [EventType]
                                  FROM [Workflows].[WorkflowInstance] WITH (NOLOCK)
                                 WHERE [Id] IN (SELECT [InstanceId] FROM [Workflows].[Job]
                                                 WHERE [AssignedOUId] = @p_AssignedOUId 
                                                   AND [State] <> 'Closed'
                                                   AND (    [AssignedUserId] = @p_AssignedUserId 
                                                        OR ([AssignedUserId] IS NULL AND [AssignedToManager] = CAST(0 AS BIT))))
                                OPTION (RECOMPILE)";

            // Both ids are sent as BigInt to match the long arguments.
            var parameters = new SqlParameter[]
            {
                new SqlParameter("@p_AssignedOUId", SqlDbType.BigInt) { Value = organizationUnitId },
                new SqlParameter("@p_AssignedUserId", SqlDbType.BigInt) { Value = userId }
            };

            var eventTypes = new List<NameValue>(32);
            using (var command = this.CreateCommand(command_text, CommandType.Text, parameters))
            {
                using (DbDataReader reader = await command.ExecuteReaderAsync())
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                        {
                            eventTypes.Add(new NameValue(reader.GetString(0), reader.GetString(1)));
                        }
                    }
                }
            }

            return eventTypes;
        }

        #endregion
    }
}
