/*
 * Runs segment queries against SQL Server for one tenant, returning either a row count or a lazily
 * read sequence of loosely typed rows. Both public paths follow the same order: check the
 * arguments, refresh the per-tenant debug flag, add or update a TenantId equality predicate on the
 * segment's statement, and fill in value-provider predicates. They then open a connection chosen
 * by tenant, build the command with SqlServerSelectCmdBuilder and log it before running it. Tenant
 * connection strings are looked up in the host database and cached per instance, and the debug
 * flag fields are instance state shared by every call.
 */
using Abp.Collections.Extensions;
using Abp.Data;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Logging;
using Abp.MultiTenancy;
using Abp.Runtime.Security;
using Castle.Core.Logging;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Extensions;

namespace Peltafen.Compliance.Data.Segments
{
    public class SegmentService : ISegmentService
    {
        // Why does this service not depend on .NET 5 DI? Because it is the absolute foundation
        // (note: other Compliance projects are similar in nature, they too do not depend on .NET 5 DI).
        // It is as atomic as you can get, there is little that depends on this particular service aside
        // from its consumers, while this class depends on none but the most fundamental aspects of .NET,
        // such as ILogger (an implementation of which is injected when constructing this class).
        // Conversion to .NET 5 DI serves zero tangible value, no ROI, the benefit is harder to find than Waldo.
        // In fact, it's detrimental. Proper use of this class _requires_ setup logic to be executed, which
        // means we're supposed to control one or more respective constructors, which means not to depend
        // on .NET 5 DI (missing out on all the advantages that .NET 5 DI has to offer). Most importantly:
        // this class depends on the concept of tenant IDs, which require complicated alternate DI logic,
        // which are there mostly to make it work with the complex initialization flow of the ABP framework.
        // (Conclusion: this class is designed to be used in such a way that .NET 5 DI is irrelevant.)

        private const int CommandTimeoutInMinutes = 5;
        /// <summary>
        /// A tenant predicate is recognized by this parameter name, not by column. A TenantId
        /// predicate that the segment already carries under another parameter name is left alone,
        /// and a second one is added.
        /// </summary>
        private const string TenantIdColumnName = "TenantId";
        private const string TenantIdParameterName = "_segmentservice__tenant_id";

        // Since this is vital diagnostic information, we use an early-version ILogger here to bypass
        // all possible logging scopes that may otherwise prevent us from writing debug information.
        private readonly ILogger _logger;
        /// <summary>
        /// Maps a tenant id to its stored connection string, or to null when the tenant has none.
        /// No code here removes entries, so each tenant is looked up once per instance.
        /// </summary>
        private readonly Dictionary<int, string> _tenantConnectionStringCache;
        private readonly IDbPerTenantConnectionStringResolver _connectionStringResolver;

        /// <summary>
        /// Together these three fields make LoadDebugFlags query only on the first call and
        /// whenever the tenant differs from the last one loaded. The initial true forces that first
        /// load even for tenant 0.
        /// </summary>
        private int __debug_flags_loaded_for_tenant = 0;
        private bool __write_command_text_as_fatal = false;
        private bool __load_debug_flags = true;

        public SegmentService(ILogger logger, IDbPerTenantConnectionStringResolver connectionStringResolver)
        {
            _logger = logger;
            _connectionStringResolver = connectionStringResolver;
            _tenantConnectionStringCache = new Dictionary<int, string>();
        }

        /// <summary>
        /// Scans every predicate of every search condition, and if more than one carries the tenant
        /// parameter name, the last one found is updated. Updating in place means a statement run
        /// again for another tenant gets the new id instead of a duplicate predicate. When none is
        /// found, a new condition is appended: joined with And when conditions already exist, or
        /// with LogicalNone when it is the only one.
        /// </summary>
        private static void AppendServiceTenantIdPredicateIfNotExistsOrSetValue(SelectStatement statement, int tenantId)
        {
            ValuePredicate tenantIdPredicate = null;
            int i, j;

            for (i = 0; i < statement.WhereConditions.Count; i++)
                for (j = 0; j < statement.WhereConditions[i].Predicates.Count; j++)
                    if (statement.WhereConditions[i].Predicates[j] is ValuePredicate predicate && predicate.Column.ParameterName == TenantIdParameterName)
                        tenantIdPredicate = predicate;

            if (tenantIdPredicate != null)
            {
                tenantIdPredicate.Value = tenantId;
                return;
            }

            tenantIdPredicate = new ValuePredicate(new PredicateColumn(TenantIdColumnName, Data.DataType.Int32, statement.DatabaseObject, TenantIdParameterName), Data.ComparisonOperator.Equal, tenantId);

            statement.WhereConditions.Add(new SearchCondition(statement.WhereConditions.Count > 0 ? Data.RelationalOperator.And : Data.RelationalOperator.LogicalNone,
                tenantIdPredicate));
        }

        /// <summary>
        /// Shorthand that always applies the tenant predicate.
        /// </summary>
        public int CountSegmentedData(int? tenantId, Segment segment) => CountSegmentedData(tenantId, segment, doNotAddTenantPredicate: false);

        /// <summary>
        /// The tenant predicate and the value-provider values are written into segment.Statement
        /// itself, so the caller's segment keeps them after the call.
        /// </summary>
        public int CountSegmentedData(int? tenantId, Segment segment, bool doNotAddTenantPredicate = false, bool writable = false)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if (segment == null)
                throw new ArgumentNullException(nameof(segment));
            if (segment.Statement == null)
                throw new ArgumentNullException(nameof(segment), "Segment statement can not be null.");

            // The flag is loaded before the command is logged, so WriteCommand uses the current
            // tenant's setting.
            LoadDebugFlags(tenantId.Value);

            if (!doNotAddTenantPredicate)
                AppendServiceTenantIdPredicateIfNotExistsOrSetValue(segment.Statement, tenantId.Value);

            // Values are filled after the tenant predicate is in place and before the builder
            // runs, so the built command carries the resolved values.
            SetValuesFromValueProviders(tenantId, segment.Statement);

            using (SqlConnection connection = GetDbConnection(tenantId))
            {
                SqlServerSelectCmdBuilder builder = new SqlServerSelectCmdBuilder();

                try
                {
                    connection.Open();
                    using (DbCommand command = builder.BuildCountStatement().BuildCommand(segment.Statement))
                    {
                        WriteCommand(segment, command, "COUNT");

                        // CommandTimeout is in seconds, so 5 minutes becomes 300.
                        command.CommandTimeout = CommandTimeoutInMinutes * 60;
                        command.Connection = connection;

                        object countResult = command.ExecuteScalar();
                        command.Connection = null;

                        // A DBNull scalar is read as 0; any other result goes through
                        // Convert.ToInt32.
                        return countResult is DBNull ? 0 : Convert.ToInt32(countResult);
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Reads the tenant's ConnectionString column from AbpTenants over the host connection and
        /// caches the answer. A missing row or a NULL column is cached as null, so tenants without
        /// their own string also skip this query on later calls.
        /// </summary>
        private string GetConnectionStringForTenant(int tenantId)
        {
            if (_tenantConnectionStringCache.ContainsKey(tenantId))
                return _tenantConnectionStringCache[tenantId];

            // A null tenant id sends GetDbConnection straight to the host path, so this lookup
            // never calls back into itself.
            using (SqlConnection c = GetDbConnection(default(int?)))
            using (SqlCommand command = c.CreateCommand())
            {
                try
                {
                    c.Open();

                    command.CommandType = CommandType.Text;
                    command.CommandText = "select [ConnectionString] from [dbo].[AbpTenants] where [Id] = @id";
                    command.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = tenantId });

                    object result = command.ExecuteScalar();
                    command.Connection = null;

                    _tenantConnectionStringCache[tenantId] = result != null && result != DBNull.Value ? Convert.ToString(result) : null;
                    return _tenantConnectionStringCache[tenantId];
                }
                finally
                {
                    c.Close();
                }
            }
        }

        /// <summary>
        /// Tenant ids above zero first try the tenant's stored string, which is decrypted with
        /// SimpleStringCipher before use. Null, zero or negative ids, and tenants whose stored
        /// string is not present, fall back to the host connection string from the resolver.
        /// </summary>
        private SqlConnection GetDbConnection(int? tenantId)
        {
            string connectionString;

            if (tenantId != null && tenantId > 0)
            {
                connectionString = GetConnectionStringForTenant(tenantId.Value);
                if (connectionString.IsPresent())
                    return new SqlConnection(SimpleStringCipher.Instance.Decrypt(connectionString));
            }

            connectionString = _connectionStringResolver.GetNameOrConnectionString(new ConnectionStringResolveArgs(MultiTenancySides.Host));
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new Exception("Configuration file should contain a connection string named 'Default'");

            connectionString = ConnectionStringHelper.GetConnectionString(connectionString);
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// Shorthand that always applies the tenant predicate.
        /// </summary>
        public IEnumerable<IDataModel> GetSegmentedData(int? tenantId, Segment segment) => GetSegmentedData(tenantId, segment, doNotAddTenantPredicate: false);

        /// <summary>
        /// Because this is an iterator, none of the body runs until the caller starts enumerating,
        /// not even the argument checks. The connection then stays open across every yielded row
        /// and is closed when enumeration finishes or the enumerator is disposed.
        /// </summary>
        public IEnumerable<IDataModel> GetSegmentedData(int? tenantId, Segment segment, bool doNotAddTenantPredicate = false, bool writable = false)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if (segment == null)
                throw new ArgumentNullException(nameof(segment));
            if (segment.Statement == null)
                throw new ArgumentNullException(nameof(segment), "Segment statement can not be null.");

            LoadDebugFlags(tenantId.Value);

            if (!doNotAddTenantPredicate)
                AppendServiceTenantIdPredicateIfNotExistsOrSetValue(segment.Statement, tenantId.Value);

            // Maps each column name to its ordinal in the select list. If two columns share a
            // name, the later ordinal is used for both.
            Dictionary<string, int> colmap = new Dictionary<string, int>(segment.Statement.Columns.Count);
            for (int i = 0; i < segment.Statement.Columns.Count; i++)
                colmap[segment.Statement.Columns[i].Name] = i;

            string columnName;
            
            LooseDataModel model;

            SetValuesFromValueProviders(tenantId, segment.Statement);

            using (SqlConnection connection = GetDbConnection(tenantId))
            {
                SqlServerSelectCmdBuilder builder = new SqlServerSelectCmdBuilder();
                try
                {
                    connection.Open();
                    using (DbCommand command = builder.BuildCommand(segment.Statement))
                    {
                        WriteCommand(segment, command, "READ");

                        command.CommandTimeout = CommandTimeoutInMinutes * 60;
                        command.Connection = connection;

                        using (IDataReader r = command.ExecuteReader())
                            while (r.Read())
                            {
                                // Each row gets a new model, so rows the caller keeps are not
                                // overwritten by later reads; DBNull values are stored as null.
                                model = new LooseDataModel();
                                for (int i = 0; i < segment.Statement.Columns.Count; i++)
                                {
                                    columnName = segment.Statement.Columns[i].Name;
                                    model[columnName] = r.IsDBNull(colmap[columnName]) ? null : r.GetValue(colmap[columnName]);
                                }
                                yield return model;
                            }

                        // Reached only when the reader is read to the end. Disposing the
                        // enumerator early skips this line but still runs the finally block and
                        // the using disposals.
                        command.Connection = null;
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// The flag is the existence of a row in the host database's Flag table whose Id is the
        /// flag name, "@" and the tenant id; for tenant 7 that is
        /// "__write_command_text_as_fatal@7". A matching row raises command logging from Debug to
        /// Fatal for that tenant.
        /// </summary>
        private void LoadDebugFlags(int tenantId)
        {
            if (__load_debug_flags || __debug_flags_loaded_for_tenant != tenantId)
            {
                __load_debug_flags = false;
                __debug_flags_loaded_for_tenant = tenantId;

                using (SqlConnection connection = GetDbConnection(default(int?)))
                {

                    connection.Open();
                    try
                    {
                        using (SqlCommand cmd = connection.CreateCommand())
                        {
                            cmd.CommandType = System.Data.CommandType.Text;
                            cmd.CommandText = "SELECT [Id] FROM [dbo].[Flag] WHERE [Id] = @id";
                            cmd.Parameters.Add(new SqlParameter("@id", $"__write_command_text_as_fatal@{tenantId}"));
                            using (SqlDataReader r = cmd.ExecuteReader())
                                __write_command_text_as_fatal = r.Read();
                            cmd.Connection = null;
                        }
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Value providers are resolved only if the statement holds at least one value-provider
        /// predicate, and then once for all of them. Each such predicate takes its value from the
        /// provider matching its ProviderName, and that call is waited on synchronously. An unknown
        /// provider name throws InvalidOperationException, and every resolved provider is still
        /// released in reverse order.
        /// </summary>
        private static void SetValuesFromValueProviders(int? tenantId, SelectStatement statement)
        {
            SearchCondition sc;
            Predicate p;
            IValueProvider vp;
            IValueProvider[] vparr = null;
            try
            {
                for (int i = 0; i < statement.WhereConditions.Count; i++)
                {
                    sc = statement.WhereConditions[i];
                    for (int j = 0; j < sc.Predicates.Count; j++)
                    {
                        p = sc.Predicates[j];
                        if (p is ValueProviderValuePredicate vpp)
                        {
                            if (vparr == null)
                                vparr = IocManager.Instance.ResolveAll<IValueProvider>();

                            vp = vparr.FirstOrDefault(x => x.ProviderName == vpp.ProviderName);
                            if (vp == null)
                                throw new InvalidOperationException($"Unable to find an {nameof(IValueProvider)} named: {vpp.ProviderName}!");

                            vpp.Value = vp.GetValueAsync(tenantId, vpp.ValueName).GetAwaiter().GetResult();
                        }
                    }
                }
            }
            finally
            {
                if (vparr != null)
                    for (int i = vparr.Length - 1; i >= 0; i--)
                        IocManager.Instance.Release(vparr[i]);
            }
        }

        /// <summary>
        /// Logs at Debug, or at Fatal when the tenant's flag is set, and returns at once when that
        /// level is disabled in the logger.
        /// </summary>
        private void WriteCommand(Segment segment, DbCommand command, [CallerMemberName] string method = "")
        {
            LogSeverity severity = __write_command_text_as_fatal ? LogSeverity.Fatal : LogSeverity.Debug;
            if (severity == LogSeverity.Debug && !_logger.IsDebugEnabled || severity == LogSeverity.Fatal && !_logger.IsFatalEnabled)
                return;

            StringBuilder sb = new StringBuilder(1024);
            // Callers pass "COUNT" or "READ", and the left-aligned width of five puts the text
            // that follows in the same column for both.
            sb.Append($"{method,-5}");

            if (segment.Name.IsPresent())
            {
                sb.Append(' ');
                sb.Append('[');
                // Names are fitted to 50 characters: a 60-character name becomes "..." followed by
                // its last 47 characters, and a 20-character name is padded with 30 spaces.
                if (segment.Name.Length > 50)
                {
                    sb.Append("...");
                    sb.Append(segment.Name[^(50-3)..]);
                }
                else
                {
                    sb.Append(segment.Name.PadRight(50));
                }
                sb.Append(']');
            }

            sb.Append(' ');
            sb.Append('[');
            // Newlines in the command text become spaces, so each command logs as a single line.
            sb.Append(command.CommandText?.Replace(Environment.NewLine, " "));
            sb.Append(']');

            if (command.Parameters.Count > 0)
            {
                sb.Append(" Parameters: [");
                // Each parameter is cast to SqlParameter to read its SqlDbType, so the command
                // must hold SQL Server parameters.
                foreach (SqlParameter parameter in command.Parameters)
                {
                    sb.Append($" {parameter.ParameterName} {parameter.SqlDbType} = {parameter.Value} ;");
                }
                sb.Append(']');
            }

            if (__write_command_text_as_fatal)
            {
                _logger.Fatal(sb.ToString());
                return;
            }

            _logger.Debug(sb.ToString());
        }
    }
}
