/*
 * Records and updates rows in the Agent.TaskStatus table that track one background task each, and
 * opens a fresh SqlConnection for every call. GetConnection picks the database: a positive tenant
 * id triggers a lookup of that tenant's encrypted connection string in the host AbpTenants table,
 * and otherwise the host connection is used. CreateExecution inserts a row with state New and
 * returns its generated id. The SetExecution* methods write the Enqueued, Executing and final
 * states for that id, and RequestCancellation and IsCancellationRequested share the
 * CancellationRequested flag. No method checks the current State, so updates are applied in
 * whatever order callers make them, and each *Async method runs its synchronous twin and wraps the
 * result in a completed task.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Data;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Runtime.Security;
using Abp.Timing;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.Agent
{
    // These operations will be done without modifying current
    // Unit of Work or tenant context.
    public class TaskStatusService : ITransientDependency
    {
        /// <summary>
        /// Source of the localized StatusText values written by the insert and update methods, read
        /// through L.
        /// </summary>
        private readonly ILocalizationManager _localizationManager;
        /// <summary>
        /// Supplies the host connection string or its name; it is used only when no tenant-specific
        /// connection string applies.
        /// </summary>
        private readonly IDbPerTenantConnectionStringResolver _connectionStringResolver;

        public TaskStatusService(
            ILocalizationManager localizationManager,
            IDbPerTenantConnectionStringResolver connectionStringResolver
        )
        {
            _localizationManager = localizationManager;
            _connectionStringResolver = connectionStringResolver;
        }

        /// <summary>
        /// Reads one tenant's stored connection string from the host database. It returns null when
        /// the tenant row is missing or its ConnectionString column is NULL, and GetConnection
        /// decrypts the value it returns.
        /// </summary>
        private string GetConnectionStringForTenant(int tenantId)
        {

            // Passing null forces the host connection, so this lookup never calls back into
            // itself.
            using (var conn = GetConnection(null))
            {
                using (var cmd = conn.CreateCommand())
                {
                    try
                    {
                        conn.Open();
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = "select [ConnectionString] from [dbo].[AbpTenants] where [Id] = @id";
                        cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = tenantId });
                        var result = cmd.ExecuteScalar();
                        cmd.Connection = null;

                        // ExecuteScalar gives null when no row matches and DBNull when the column
                        // is NULL, and both cases become null here.
                        if (result != null && !(result is DBNull))
                        {
                            return Convert.ToString(result);
                        }

                        return null;
                    }
                    finally
                    {
                        // Closing in finally keeps the connection from staying open when the query
                        // throws; the using blocks then dispose the command and the connection.
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Builds an unopened SqlConnection, which the caller owns and must dispose. For tenant 5
        /// with a stored string, the connection uses the decrypted tenant string; for null, 0, or a
        /// tenant with no stored string, it uses the host string.
        /// </summary>
        private SqlConnection GetConnection(int? tenantId)
        {
            string connectionString = null;

            if (tenantId != null && tenantId > 0)
            {
                connectionString = GetConnectionStringForTenant(tenantId.Value);

                // When IsPresent rejects the tenant value, control falls through to the host
                // connection instead of failing.
                if (connectionString.IsPresent())
                {
                    return new SqlConnection(SimpleStringCipher.Instance.Decrypt(connectionString));
                }
            }

            // Asks the resolver for the host side, which may yield either a connection string or a
            // connection string name.
            var connectionStringNameOrConnectionString = _connectionStringResolver.GetNameOrConnectionString(
                new ConnectionStringResolveArgs(MultiTenancySides.Host)
            );

            // A blank result is treated as a configuration error and thrown as a plain Exception.
            if (string.IsNullOrWhiteSpace(connectionStringNameOrConnectionString))
            {
                throw new Exception("Configuration file should contain a connection string named 'Default'");
            }

            // The resolver's result goes through ConnectionStringHelper, because the variable may
            // hold a name rather than a literal connection string.
            connectionString = ConnectionStringHelper.GetConnectionString(
                connectionStringNameOrConnectionString
            );
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// Wraps a new connection for the tenant in SqlServerApi, and each caller disposes the
        /// wrapper in a using block.
        /// </summary>
        private SqlServerApi GetDbApi(int? tenantId)
        {
            return new SqlServerApi(GetConnection(tenantId));
        }

        /// <summary>
        /// Returns the JobId stored on a task row. It returns null when no row has that id, or when
        /// JobId is still NULL because SetExecutionEnqueued has not written it yet. A null tenantId
        /// passes the range check, because null &lt;= 0 is false for a nullable int, and the query
        /// then runs on the host database.
        /// </summary>
        public string GetJobId(int? tenantId, string id)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException("tenantId");
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Argument id is null or empty.");
            }

            // The NOLOCK hint lets the read go ahead without waiting on locks held by writers, so
            // it can see a row that another transaction has not committed.
            var sql =
                "select [JobId] from [Agent].[TaskStatus] with (nolock) where [Id] = @p_Id_0";

            using (var db = GetDbApi(tenantId))
            {
                using (var cmd = db.CreateCommand(CommandType.Text))
                {
                    // The connection is opened before try, so CloseConnection runs only after the
                    // open has succeeded.
                    db.OpenConnection();

                    try
                    {
                        cmd.CommandText = sql;
                        // The NVarChar parameter is sized to the id's own length.
                        cmd.Parameters.Add(new SqlParameter("@p_Id_0", SqlDbType.NVarChar) { Value = id, Size = id.Length });
                        using (var reader = db.ExecuteReader(cmd))
                        {
                            if (reader.Read())
                            {
                                // A NULL JobId comes back as null instead of making GetString
                                // throw.
                                string result = !reader.IsDBNull(0) ? reader.GetString(0) : null;
                                return result;
                            }
                        }
                    }
                    finally
                    {
                        db.CloseConnection();
                    }
                }
            }

            // Reached when the reader returns no row.
            return null;
        }

        /// <summary>
        /// Runs GetJobId synchronously, so argument exceptions are thrown by this call itself and
        /// not through the returned task.
        /// </summary>
        public Task<string> GetJobIdAsync(int? tenantId, string id)
        {
            var result = GetJobId(tenantId, id);
            return Task.FromResult(result);
        }

        /// <summary>
        /// Looks up a localization key in the Agent source and is used for every default
        /// StatusText.
        /// </summary>
        private string L(string n)
        {
            return _localizationManager.GetString("Agent", n);
        }


        /// <summary>
        /// Inserts a TaskStatus row with state New, the current time, CancellationRequested cleared
        /// and the localized New text, then returns the row's id. tenantId and userId must be
        /// positive, taskName must be non-blank and at most 128 characters, and friendlyName must
        /// be non-blank. Every later call needs both this id and the same tenantId, because the
        /// tenant selects the database the row is stored in.
        /// </summary>
        public string CreateExecution(int tenantId, long userId, string taskName, string friendlyName, bool cancellable = false)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException("tenantId");
            }

            if (userId <= 0)
            {
                throw new ArgumentOutOfRangeException("userId");
            }

            if (string.IsNullOrWhiteSpace(taskName))
            {
                throw new ArgumentException("Argument taskName is null or empty.");
            }

            // An over-long taskName is rejected, while friendlyName is passed through Ellipse(512)
            // below instead.
            if (taskName.Length > 128)
            {
                throw new ArgumentException("Argument taskName is too long.");
            }

            if (string.IsNullOrWhiteSpace(friendlyName))
            {
                throw new ArgumentException("Argument friendlyName is null or empty.");
            }

            var createdOnUtc = Clock.Now.Truncate();
            // The id joins a new GUID, the user and the tenant, so user 42 in tenant 7 gets an id
            // of the form "<guid>:42@7". The GUID part keeps ids distinct when the same user runs
            // a task again.
            var id = $"{Guid.NewGuid()}:{userId}@{tenantId}";

            var stmt = new InsertStatement(
                new DatabaseObject("Agent", "TaskStatus")
            );
            stmt.Columns.Add(new SetColumn("Id", DataType.String, id));
            stmt.Columns.Add(new SetColumn("TenantId", DataType.Int32, tenantId));
            stmt.Columns.Add(new SetColumn("TaskName", DataType.String, taskName));
            stmt.Columns.Add(new SetColumn("TaskFriendlyName", DataType.String, friendlyName.Ellipse(512)));
            stmt.Columns.Add(new SetColumn("UserId", DataType.Int64, userId));
            // State is stored as the enum member's name, here "New", and not as its number.
            stmt.Columns.Add(new SetColumn("State", DataType.String, Enum.GetName(typeof(TaskState), TaskState.New)));
            stmt.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime, createdOnUtc));
            // Flags are written as 1 or 0 with the Boolean data type.
            stmt.Columns.Add(new SetColumn("Cancellable", DataType.Boolean, cancellable ? 1 : 0));
            stmt.Columns.Add(new SetColumn("CancellationRequested", DataType.Boolean, 0));
            stmt.Columns.Add(new SetColumn("StatusText", DataType.String, L("BackgroundJobManagementService.StatusText.TaskState.New")));

            // The insert runs on the tenant's own database when one is configured, and otherwise
            // on the host database.
            using (var db = GetDbApi(tenantId))
            {
                using (var cmd = db.InsertCmdBuilder.BuildCommand(stmt))
                {
                    db.ExecuteNonQuery(cmd);
                }
            }

            return id;
        }

        /// <summary>
        /// Runs the synchronous insert and returns a completed task, so validation errors surface
        /// at the call and not when the task is awaited.
        /// </summary>
        public Task<string> CreateExecutionAsync(int tenantId, long userId, string taskName, string friendlyName, bool cancellable = false)
        {
            var result = CreateExecution(tenantId, userId, taskName, friendlyName, cancellable);
            return Task.FromResult(result);
        }

        /// <summary>
        /// Throws PeltafenComplianceException when the id is unknown, unlike GetJobId, which
        /// returns null.
        /// </summary>
        public bool IsCancellationRequested(int tenantId, string id)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException("tenantId");
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Argument id is null or empty.");
            }

            // Reads the flag that RequestCancellation sets, without waiting on writers' locks.
            const string sql =
                "select [CancellationRequested]" +
                " from [Agent].[TaskStatus] with (nolock)" +
                " where [Id] = @p_Id_0";

            var caller = this.GetType().FullName + ".IsCancellatinRequested";

            using (var db = GetDbApi(tenantId))
            {
                using (var cmd = db.CreateCommand(CommandType.Text))
                {
                    db.OpenConnection();

                    try
                    {
                        cmd.CommandText = sql;
                        cmd.Parameters.Add(new SqlParameter("@p_Id_0", SqlDbType.NVarChar) { Value = id, Size = id.Length });

                        using (var reader = db.ExecuteReader(cmd))
                        {
                            // A matching row yields its CancellationRequested flag; with no row
                            // the id is unknown, and that is reported by exception.
                            if (reader.Read())
                            {
                                bool cr = reader.GetBoolean(0);
                                return cr;
                            }
                            else
                            {
                                throw new PeltafenComplianceException(
                                    message: $"Unable to find a TaskStatus with Id: {id}.",
                                    context: caller
                                );
                            }
                        }
                    }
                    finally
                    {
                        db.CloseConnection();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the same flag as IsCancellationRequested, wrapped in a completed task.
        /// </summary>
        public Task<bool> IsCancellationRequestedAsync(int tenantId, string id)
        {
            var result = IsCancellationRequested(tenantId, id);
            return Task.FromResult(result);
        }

        /// <summary>
        /// Sets CancellationRequested to 1 on the row with the given id. The Cancellable flag is
        /// not consulted and State is left unchanged, so the request is visible only through
        /// IsCancellationRequested.
        /// </summary>
        public void RequestCancellation(int tenantId, string id)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException("tenantId");
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Argument id is null or empty.");
            }

            var caller = this.GetType().FullName + ".RequestCancellation";

            var stmt = new UpdateStatement(new DatabaseObject("Agent", "TaskStatus"));
            stmt.Columns.Add(new SetColumn("CancellationRequested", DataType.Boolean, 1));
            stmt.WhereConditions.Add(
                new SearchCondition(
                    new ValuePredicate(new PredicateColumn("Id", DataType.String), ComparisonOperator.EqualTo, id, true, false)
                )
            );

            using (var db = GetDbApi(tenantId))
            {
                using (var cmd = db.UpdateCmdBuilder.BuildCommand(stmt))
                {
                    var count = db.ExecuteNonQuery(cmd);

                    // Any affected-row count other than one is reported as a missing TaskStatus. A
                    // count of 0 comes from an unknown id, or from a tenantId that points at a
                    // different database.
                    if (count != 1)
                    {
                        throw new PeltafenComplianceException(
                            message: $"Unable to find a TaskStatus with Id: {id}.",
                            context: caller
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Runs RequestCancellation and returns a completed task built with Task.FromResult(0).
        /// </summary>
        public Task RequestCancellationAsync(int tenantId, string id)
        {
            this.RequestCancellation(tenantId, id);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Records jobId on the row and sets State to Enqueued with its localized text. jobId must
        /// be non-blank and at most 128 characters, and once this call succeeds GetJobId returns
        /// it.
        /// </summary>
        public void SetExecutionEnqueued(int tenantId, string id, string jobId)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException("tenantId");
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Argument id is null or empty.");
            }

            if (string.IsNullOrWhiteSpace(jobId))
            {
                throw new ArgumentException("Argument jobId is null or empty.");
            }

            // The length is checked rather than shortened, using the same 128 limit as taskName.
            if (jobId.Length > 128)
            {
                throw new ArgumentException("Argument jobId is too long.");
            }

            var caller = this.GetType().FullName + ".SetExecutionEnqueued";

            var stmt = new UpdateStatement(new DatabaseObject("Agent", "TaskStatus"));
            stmt.Columns.Add(new SetColumn("JobId", DataType.String, jobId));
            stmt.Columns.Add(new SetColumn("State", DataType.String, Enum.GetName(typeof(TaskState), TaskState.Enqueued)));
            stmt.Columns.Add(new SetColumn("StatusText", DataType.String, L("BackgroundJobManagementService.StatusText.TaskState.Enqueued")));
            stmt.WhereConditions.Add(
                new SearchCondition(
                    new ValuePredicate(new PredicateColumn("Id", DataType.String), ComparisonOperator.EqualTo, id, true, false)
                )
            );

            using (var db = GetDbApi(tenantId))
            {
                using (var cmd = db.UpdateCmdBuilder.BuildCommand(stmt))
                {
                    var count = db.ExecuteNonQuery(cmd);

                    if (count != 1)
                    {
                        throw new PeltafenComplianceException(
                            message: $"Unable to find a TaskStatus with Id: {id}.",
                            context: caller
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Runs SetExecutionEnqueued synchronously, so its exceptions are thrown by this call and
        /// not through the task.
        /// </summary>
        public Task SetExecutionEnqueuedAsync(int tenantId, string id, string jobId)
        {
            SetExecutionEnqueued(tenantId, id, jobId);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Writes a state, its status text and EnddedOnUtc for the row. Any TaskState is accepted;
        /// states other than Cancelled, Failed and Succeeded get "?" when no statusText is given.
        /// </summary>
        public void SetExecutionEnd(int tenantId, string id, TaskState state, string statusText = null)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException("tenantId");
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Argument id is null or empty.");
            }

            var caller = this.GetType().FullName + ".SetExecutionEnd";

            // A blank statusText is replaced by the localized text for the state, so state Failed
            // with a null statusText stores the Failed text.
            if (string.IsNullOrWhiteSpace(statusText))
            {
                statusText = state switch
                {
                    TaskState.Cancelled => L("BackgroundJobManagementService.StatusText.TaskState.Cancelled"),
                    TaskState.Failed => L("BackgroundJobManagementService.StatusText.TaskState.Failed"),
                    TaskState.Succeeded => L("BackgroundJobManagementService.StatusText.TaskState.Succedded"),
                    _ => "?"
                };
            }

            var stmt = new UpdateStatement(new DatabaseObject("Agent", "TaskStatus"));
            stmt.Columns.Add(new SetColumn("State", DataType.String, Enum.GetName(typeof(TaskState), state)));
            stmt.Columns.Add(new SetColumn("StatusText", DataType.String, statusText.Ellipse(512)));
            // The end time uses the same Clock.Now.Truncate() form as CreatedOnUtc and
            // StartedOnUtc.
            stmt.Columns.Add(new SetColumn("EnddedOnUtc", DataType.DateTime, Clock.Now.Truncate()));
            stmt.WhereConditions.Add(
                new SearchCondition(
                    new ValuePredicate(new PredicateColumn("Id", DataType.String), ComparisonOperator.EqualTo, id, true, false)
                )
            );

            using (var db = GetDbApi(tenantId))
            {
                using (var cmd = db.UpdateCmdBuilder.BuildCommand(stmt))
                {
                    var count = db.ExecuteNonQuery(cmd);

                    if (count != 1)
                    {
                        throw new PeltafenComplianceException(
                            message: $"Unable to find a TaskStatus with Id: {id}.",
                            context: caller
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Runs SetExecutionEnd synchronously and returns a completed task.
        /// </summary>
        public Task SetExecutionEndAsync(int tenantId, string id, TaskState state, string statusText = null)
        {
            this.SetExecutionEnd(tenantId, id, state, statusText);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Stamps StartedOnUtc and sets State to Executing with its localized text; a second call
        /// overwrites the start time.
        /// </summary>
        public void SetExecutionExecuting(int tenantId, string id)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException("tenantId");
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Argument id is null or empty.");
            }

            var caller = this.GetType().FullName + ".SetExecutionExecuting";

            var stmt = new UpdateStatement(new DatabaseObject("Agent", "TaskStatus"));
            stmt.Columns.Add(new SetColumn("StartedOnUtc", DataType.DateTime, Clock.Now.Truncate()));
            stmt.Columns.Add(new SetColumn("State", DataType.String, Enum.GetName(typeof(TaskState), TaskState.Executing)));
            stmt.Columns.Add(new SetColumn("StatusText", DataType.String, L("BackgroundJobManagementService.StatusText.TaskState.Executing")));
            stmt.WhereConditions.Add(
                new SearchCondition(
                    new ValuePredicate(new PredicateColumn("Id", DataType.String), ComparisonOperator.EqualTo, id, true, false)
                )
            );

            using (var db = GetDbApi(tenantId))
            {
                using (var cmd = db.UpdateCmdBuilder.BuildCommand(stmt))
                {
                    var count = db.ExecuteNonQuery(cmd);

                    if (count != 1)
                    {
                        throw new PeltafenComplianceException(
                            message: $"Unable to find a TaskStatus with Id: {id}.",
                            context: caller
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Runs SetExecutionExecuting synchronously and returns a completed task.
        /// </summary>
        public Task SetExecutionExecutingAsync(int tenantId, string id)
        {
            this.SetExecutionExecuting(tenantId, id);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Replaces only StatusText and leaves State and the timestamps alone, so it can be called
        /// any number of times between state changes. Unlike SetExecutionEnd, a blank statusText is
        /// rejected instead of being given a default.
        /// </summary>
        public void SetExecutionStatusText(int tenantId, string id, string statusText)
        {
            if (tenantId <= 0)
            {
                throw new ArgumentOutOfRangeException("tenantId");
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Argument id is null or empty.");
            }

            if (string.IsNullOrWhiteSpace(statusText))
            {
                throw new ArgumentException("Argument statusText is null or empty.");
            }

            var caller = this.GetType().FullName + ".SetExecutionStatusText";

            var stmt = new UpdateStatement(new DatabaseObject("Agent", "TaskStatus"));
            // Long text goes through Ellipse(512), the same bound used for friendlyName and the
            // end status text.
            stmt.Columns.Add(new SetColumn("StatusText", DataType.String, statusText.Ellipse(512)));
            stmt.WhereConditions.Add(
                new SearchCondition(
                    new ValuePredicate(new PredicateColumn("Id", DataType.String), ComparisonOperator.EqualTo, id, true, false)
                )
            );

            using (var db = GetDbApi(tenantId))
            {
                using (var cmd = db.UpdateCmdBuilder.BuildCommand(stmt))
                {
                    var count = db.ExecuteNonQuery(cmd);
                    if (count != 1)
                    {
                        throw new PeltafenComplianceException(
                            message: $"Unable to find a TaskStatus with Id: {id}.",
                            context: caller
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Runs SetExecutionStatusText synchronously and returns a completed task.
        /// </summary>
        public Task SetExecutionStatusTextAsync(int tenantId, string id, string statusText)
        {
            this.SetExecutionStatusText(tenantId, id, statusText);
            return Task.FromResult(0);
        }
    }
}
