/*
 * Keeps per-tenant sequence counters in the Commons.Numerator table. There is one pair of methods
 * for an EF Core ComplianceDbContext and one for a SqlServerApi. A caller first calls
 * GetNextNumerator, which reads the counter row under an update lock, or starts a fresh counter at
 * 0 when no row exists. It then checks the tenant and returns a detached object already advanced
 * by one. The caller then passes that object to CreateOrUpdateNumerator inside the same
 * transaction, while the lock still holds, and that method inserts or updates the row.
 */
using System;
using System.Linq;
using Abp.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.EntityFrameworkCore;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Peltafen.Compliance.Commons
{
    public static class CommonsExtensions
    {
        /// <summary>
        /// Persists a counter produced by GetNextNumerator. LastValue 1 is taken as the first
        /// number of a counter that had no row, because GetNextNumerator starts those at 0 and adds
        /// one. For example, a fresh counter comes back as 1 and is inserted with Id, TenantId and
        /// LastValue. A counter stored as 41 comes back as 42, and only its LastValue is updated.
        /// </summary>
        public static void CreateOrUpdateNumerator(this Numerator numerator, ComplianceDbContext cntx)
        {
            if (numerator == null)
            {
                throw new ArgumentNullException(nameof(numerator));
            }
            if (cntx == null)
            {
                throw new ArgumentNullException(nameof(cntx));
            }

            if (numerator.LastValue == 1)
            {
                // insert
                var insertStatement = new InsertStatement(new DatabaseObject("Commons", "Numerator"));
                insertStatement.Columns.Add(new SetColumn("Id", DataType.NVARCHAR, numerator.Id));
                insertStatement.Columns.Add(new SetColumn("TenantId", DataType.INT, numerator.TenantId));
                insertStatement.Columns.Add(new SetColumn("LastValue", DataType.BIGINT, numerator.LastValue));
                // The SQL Server builder turns the statement into a command on the context, which
                // runs through the context's database facade and is disposed right after.
                using (var dbCommand = new SqlServerInsertCmdBuilder().BuildCommand(cntx, insertStatement))
                {
                    cntx.Database.ExecuteCommand(dbCommand);
                }
            }
            else
            {
                // update
                var updateStatement = new UpdateStatement(new DatabaseObject("Commons", "Numerator"));
                updateStatement.Columns.Add(new SetColumn("LastValue", DataType.BIGINT, numerator.LastValue));
                // The row is matched by Id alone; TenantId is written only on insert and this
                // branch never changes it.
                updateStatement.WhereConditions.Add(new SearchCondition(new Predicate[] { new ValuePredicate(new PredicateColumn("Id", DataType.NVARCHAR), ComparisonOperator.EQ, numerator.Id) }));
                using (var dbCommand = new SqlServerUpdateCmdBuilder().BuildCommand(cntx, updateStatement))
                {
                    cntx.Database.ExecuteCommand(dbCommand);
                }
            }
        }

        /// <summary>
        /// Uses the same insert-or-update rule as the context overload, but builds the commands
        /// with the builders held by dbapi and runs them with ExecuteNonQuery.
        /// </summary>
        public static void CreateOrUpdateNumerator(this Numerator numerator, SqlServerApi dbapi)
        {
            if (numerator == null)
            {
                throw new ArgumentNullException(nameof(numerator));
            }
            if (dbapi == null)
            {
                throw new ArgumentNullException(nameof(dbapi));
            }

            if (numerator.LastValue == 1)
            {
                // insert
                var insertStatement = new InsertStatement(new DatabaseObject("Commons", "Numerator"));
                insertStatement.Columns.Add(new SetColumn("Id", DataType.NVARCHAR, numerator.Id));
                insertStatement.Columns.Add(new SetColumn("TenantId", DataType.INT, numerator.TenantId));
                insertStatement.Columns.Add(new SetColumn("LastValue", DataType.BIGINT, numerator.LastValue));
                using (var dbCommand = dbapi.InsertCmdBuilder.BuildCommand(insertStatement))
                {
                    dbapi.ExecuteNonQuery(dbCommand);
                }
            }
            else
            {
                // update
                var updateStatement = new UpdateStatement(new DatabaseObject("Commons", "Numerator"));
                updateStatement.Columns.Add(new SetColumn("LastValue", DataType.BIGINT, numerator.LastValue));
                updateStatement.WhereConditions.Add(new SearchCondition(new Predicate[] { new ValuePredicate(new PredicateColumn("Id", DataType.NVARCHAR), ComparisonOperator.EQ, numerator.Id) }));
                using (var dbCommand = dbapi.UpdateCmdBuilder.BuildCommand(updateStatement))
                {
                    dbapi.ExecuteNonQuery(dbCommand);
                }
            }
        }

        /// <summary>
        /// Returns the next value of a counter without saving it: the stored LastValue plus one, or
        /// 1 when the counter has no row yet. The caller must hand the result to
        /// CreateOrUpdateNumerator before its transaction ends, or the number is not kept and the
        /// next caller receives the same value.
        /// </summary>
        public static Numerator GetNextNumerator(this ComplianceDbContext cntx, int tenantId, string numeratorId)
        {
            if (cntx == null)
            {
                throw new ArgumentNullException(nameof(cntx));
            }
            if (string.IsNullOrWhiteSpace(numeratorId))
            {
                throw new ArgumentException($"'{nameof(numeratorId)}' cannot be null or whitespace.", nameof(numeratorId));
            }
            ThrowHelper.EnsureTenantId(tenantId);

            // Read without tracking so the returned object is detached and the context never saves
            // it on its own; persistence goes only through CreateOrUpdateNumerator. The update lock,
            // held to the end of the caller's transaction (on the key even while no row exists),
            // makes a second caller of the same counter wait until the first has saved its number.
            var num = cntx.Numerators.FromSqlInterpolated($"SELECT * FROM [Commons].[Numerator] WITH (UPDLOCK, HOLDLOCK) WHERE [Id] = {numeratorId}").AsNoTracking().FirstOrDefault();
            if (num == null)
            {
                num = new Numerator();
                num.Id = numeratorId;
                num.TenantId = tenantId;
                num.LastValue = 0;
            }

            // A row created just above always passes this check; only a stored row whose TenantId
            // differs throws, so one Id cannot serve two tenants.
            if (num.TenantId != tenantId)
            {
                throw new InvalidOperationException($"Numerator tenant id missmatch.");
            }
            num.LastValue++;
            return num;
        }

        /// <summary>
        /// Reads the row with a raw command instead of EF, with the same result, lock and tenant
        /// rule as the context overload.
        /// </summary>
        public static Numerator GetNextNumerator(this SqlServerApi dbapi, int tenantId, string numeratorId)
        {
            if (dbapi == null)
            {
                throw new ArgumentNullException(nameof(dbapi));
            }
            if (string.IsNullOrWhiteSpace(numeratorId))
            {
                throw new ArgumentException($"'{nameof(numeratorId)}' cannot be null or whitespace.", nameof(numeratorId));
            }
            ThrowHelper.EnsureTenantId(tenantId);

            Numerator num;
            using (var dbCommand = dbapi.CreateCommand(CommandType.Text, -1))
            {
                // Locked as in the EF overload, within the caller's transaction.
                dbCommand.CommandText = "SELECT [Id], [TenantId], [LastValue] FROM [Commons].[Numerator] WITH (UPDLOCK, HOLDLOCK) WHERE [Id] = @p_Id_0";
                // The parameter size is set to the length of the Id, so the NVARCHAR parameter
                // holds the value exactly.
                dbCommand.Parameters.Add(new SqlParameter
                {
                    ParameterName = "@p_Id_0",
                    SqlDbType = SqlDbType.NVarChar,
                    Value = numeratorId,
                    Size = numeratorId.Length
                });

                // Opens the connection only when it is closed, and closes it in the finally only
                // in that case. A caller that opened the connection for its own transaction
                // therefore keeps it open.
                var openConn = !dbapi.IsConnectionOpen;
                try
                {
                    if (openConn)
                    {
                        dbapi.OpenConnection();
                    }

                    using (var dr = dbapi.ExecuteReader(dbCommand))
                    {
                        if (dr.Read())
                        {
                            // found
                            num = new Numerator();
                            // Columns are read by position, in the order of the SELECT list: Id,
                            // TenantId, LastValue.
                            num.Id = dr.GetString(0);
                            num.TenantId = dr.GetInt32(1);
                            num.LastValue = dr.GetInt64(2);
                        }
                        else
                        {
                            // not found
                            num = new Numerator();
                            num.Id = numeratorId;
                            num.TenantId = tenantId;
                            num.LastValue = 0;
                        }
                    }
                }
                finally
                {
                    if (openConn)
                    {
                        dbapi.CloseConnection();
                    }
                }
            }

            // Same tenant check as in the context overload: a row just created here passes, and a
            // stored row of another tenant throws before the value is advanced.
            if (num.TenantId != tenantId)
            {
                throw new InvalidOperationException($"Numerator tenant id missmatch.");
            }
            num.LastValue++;
            return num;
        }
    }
}
