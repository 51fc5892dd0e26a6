/*
 * Wraps one SqlConnection to run ADO.NET commands against SQL Server, with at most one active
 * transaction. Each execute method attaches the shared connection to the caller's command, along
 * with the shared transaction when one is active. All of them except ExecuteReader open the
 * connection themselves if it was closed and close it again afterwards, so a connection the caller
 * opened (for example, to hold a transaction) stays open. Callers must open the connection before
 * BeginTransaction and end the transaction with CommitTransaction or RollbackTransaction. The
 * non-query, scalar and reader methods translate SQL Server errors by error number into the
 * application's data-access exception types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Data.SqlClient;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.Data.Query
{
    public class SqlServerApi : IDisposable
    {
        #region Private fields

        /// <summary>
        /// Non-null only between BeginTransaction and CommitTransaction, RollbackTransaction or
        /// Dispose; every execute method attaches it to the command while it is set.
        /// </summary>
        private SqlTransaction _transaction;
        private readonly SqlConnection _connection;
        private readonly SqlServerInsertCmdBuilder _insertCmdBuilder;
        private readonly SqlServerUpdateCmdBuilder _updateCmdBuilder;

        #endregion

        #region Constructors

        public SqlServerApi(SqlConnection connection)
        {
            // The connection is required, so later members do not need to guard against a missing
            // one.
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _insertCmdBuilder = new SqlServerInsertCmdBuilder();
            _updateCmdBuilder = new SqlServerUpdateCmdBuilder();
            _transaction = null;
        }

        /// <summary>
        /// Works on the connection of the given EF context when that is a SQL Server connection;
        /// otherwise (another provider) on an unopened SqlConnection with no connection string, which
        /// fails when it is opened.
        /// </summary>
        public SqlServerApi(Microsoft.EntityFrameworkCore.DbContext context)
            : this(Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetDbConnection(context.Database) as SqlConnection ?? new SqlConnection())
        {
        }

        #endregion

        #region Public properties

        // Command builders
        public SqlServerInsertCmdBuilder InsertCmdBuilder => _insertCmdBuilder;

        // Check if the connection is currently opened
        public bool IsConnectionOpen
        {
            get { return _connection != null && _connection.State == ConnectionState.Open; }
        }

        public bool IsInTransaction
        {
            get { return _transaction != null; }
        }

        public SqlServerUpdateCmdBuilder UpdateCmdBuilder => _updateCmdBuilder;

        #endregion

        #region Public methods

        // Begin a database transaction
        public void BeginTransaction()
        {
            // A second call keeps the first transaction rather than nesting, so a single Commit or
            // Rollback ends all work begun since.
            if (_transaction != null)
                return;
            if (_connection == null || _connection.State != ConnectionState.Open)
                throw new InvalidOperationException(
                    "Unable to begin transaction the connection is not opened.");
            // BeginTransaction needs an open connection, which is why callers must open it first;
            // the execute methods then see it open and leave it open for the whole transaction.
            _transaction = _connection.BeginTransaction();
        }

        // Explicitely closes the connection
        public void CloseConnection()
        {
            if (_connection == null || _connection.State == ConnectionState.Closed)
                return;
            _connection.Close();
        }

        // Commits the database transaction
        public void CommitTransaction()
        {
            if (_transaction != null)
            {
                _transaction.Commit();
                // Clearing the field makes IsInTransaction false, so later commands run outside
                // any transaction and a second Commit does nothing.
                _transaction.Dispose();
                _transaction = null;
            }
        }

        // Creates a SqlCommand
        public DbCommand CreateCommand(CommandType commandType = CommandType.Text, int commandTimeout = -1)
        {
            var command = new SqlCommand
            {
                CommandType =  commandType
            };
            // The default of -1 leaves SqlCommand's own timeout of 30 seconds; 0 makes SqlCommand
            // wait indefinitely, and 120 sets two minutes.
            if (commandTimeout > -1)
            {
                command.CommandTimeout = commandTimeout;
            }

            // The command has no connection yet; the execute methods assign this instance's
            // connection when it runs.
            return command;
        }

        public void Dispose()
        {
            // Disposing an uncommitted SqlTransaction rolls it back, and it happens before the
            // connection is closed.
            _transaction?.Dispose();
            _transaction = null;
            if (_connection != null)
            {
                CloseConnection();
                // When built from a DbContext, this is the context's own connection, so it is
                // disposed underneath the context.
                _connection.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        // Enumerate a model
        public IEnumerable<IDataModel> EnumerateModel(DbCommand command, List<Column> columns)
        {
            // Sanity checks
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            // Because the method is an iterator, these checks, like the rest of the body, run only
            // when enumeration starts, not at the call.
            if (columns == null)
                throw new ArgumentNullException(nameof(columns));
            if (columns.Count == 0)
                throw new ArgumentException("Empty column list", nameof(columns));

            // Open the connection
            var openConnection = !IsConnectionOpen;
            try
            {
                // The connection opens on the first MoveNext and stays open across all yielded
                // rows; the finally closes it when the loop ends or the enumerator is disposed,
                // such as by a break in foreach.
                if (openConnection)
                    OpenConnection();

                command.Connection = _connection;
                // Attaching the transaction lets the read see rows written earlier in the same
                // uncommitted transaction.
                if (IsInTransaction)
                    command.Transaction = _transaction;

                // Execute the reader
                using (var r = command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Instantiate a new data model
                        var m = new LooseDataModel();

                        // Read all the columns on the row
                        for (var i = 0; i < columns.Count; i++)
                        {
                            // Columns are matched to the reader by position, so the list must
                            // follow the order of the query's select list; a list longer than the
                            // result set makes IsDBNull throw IndexOutOfRangeException.
                            var n = columns[i].Name;
                            // DBNull is stored as a plain null, so consumers of the model test for
                            // null, not DBNull.
                            if (r.IsDBNull(i))
                            {
                                m[n] = null;
                            }
                            else if (columns[i].Type == DataType.Boolean)
                            {
                                int value;
                                // A bit is taken as is; other values are read through their text
                                // form so a numeric 1 or a string "1" give true; anything else
                                // that does not parse as an int, such as "True", gives false.
                                if (r.GetValue(i) is bool b)
                                {
                                    m[n] = b;
                                }
                                else if (int.TryParse(Convert.ToString(r.GetValue(i)), out value))
                                {
                                    // A tinyint of 2 or 0 gives "2" or "0" and so false; only
                                    // exactly 1 gives true.
                                    m[n] = value == 1;
                                }
                                else
                                {
                                    m[n] = false;
                                }
                            }
                            else
                            {
                                // Values of every other type are stored as the provider returns
                                // them, with no conversion to the column's declared Type.
                                m[n] = r.GetValue(i);
                            }
                        }
                        // Rows are read lazily, so the reader and connection stay busy while the
                        // caller handles each model between items.
                        yield return m;
                    }
                }
            }
            finally
            {
                if (openConnection)
                    CloseConnection();
            }
        }

        // Execute COUNT statement
        public int ExecuteCountStatement(DbCommand command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            var rowCount = ExecuteScalar(command);
            // ExecuteScalar gives null when the query returns no rows and DBNull when the first
            // value is NULL; both count as 0.
            if (rowCount == null || rowCount is DBNull)
                return 0;
            // Convert.ToInt32 also accepts a long from COUNT_BIG, but throws OverflowException
            // above int.MaxValue, and that exception is not wrapped.
            return Convert.ToInt32(rowCount);
        }

        // Executes a query that returns no rows
        public int ExecuteNonQuery(DbCommand command)
        {
            // Sanity check
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            // This is not the SQL text but a label naming this class and method, passed to the
            // exceptions as context.
            var sql = GetType().FullName + ".ExecuteNonQuery";
            var result = 0;
            // The connection is closed afterwards only if it was opened here, so one opened by the
            // caller or holding a transaction stays open.
            var openConnection = !IsConnectionOpen;
            try
            {
                // Open the connection
                if (openConnection)
                    OpenConnection();

                // Set the command properties
                command.Connection = _connection;
                if (IsInTransaction)
                    command.Transaction = _transaction;

                // Execute the command
                result = command.ExecuteNonQuery();
                // Detaching on success keeps the caller's command from holding on to this
                // connection and transaction after the call.
                if (IsInTransaction)
                    command.Transaction = null;
                command.Connection = null;
            }
            catch (SqlException e)
            {
                // ProcessSqlException throws for any non-null exception, and an exception thrown
                // inside a catch block is not caught by the sibling catch below, so the translated
                // type reaches the caller unchanged.
                ProcessSqlException(e, command, sql);
            }
            catch (Exception e)
            {
                // Any other failure, such as the connection failing to open, is wrapped with the
                // command and label.
                throw new DataAccessException(command, sql, e);
            }
            finally
            {
                if (openConnection)
                    CloseConnection();
            }
            // The rows affected; ADO.NET reports -1 for statements that return no count.
            return result;
        }

        public TPrimaryKey ExecuteNonQueryAndGetId<TPrimaryKey>(DbCommand command)
        {
            // Sanity check
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            var sql = GetType().FullName + ".ExecuteNonQueryAndGetId";
            TPrimaryKey result = default;
            var openConnection = !IsConnectionOpen;
            try
            {
                // Open the connection
                if (openConnection)
                    OpenConnection();

                // Set the command properties
                command.Connection = _connection;
                if (IsInTransaction)
                    command.Transaction = _transaction;

                // Execute the command
                command.ExecuteNonQuery();
                // Each parameter is cast to SqlParameter, and the first one with Output direction
                // supplies the key; InputOutput and ReturnValue parameters are not matched.
                foreach (SqlParameter p in command.Parameters)
                {
                    if (p.Direction == ParameterDirection.Output)
                    {
                        // This is an unboxing cast, so TPrimaryKey must be exactly the boxed type:
                        // reading an int output as long throws InvalidCastException, as does a
                        // DBNull value, and both surface as DataAccessException. The finally still
                        // runs after this return.
                        return (TPrimaryKey)p.Value;
                    }
                }
                if (IsInTransaction)
                    command.Transaction = null;
                command.Connection = null;
            }
            catch (SqlException e)
            {
                ProcessSqlException(e, command, sql);
            }
            catch (Exception e)
            {
                throw new DataAccessException(command, sql, e);
            }
            finally
            {
                if (openConnection)
                    CloseConnection();
            }

            // Reached when no output parameter exists, giving 0 for int keys or null for reference
            // types.
            return result;
        }

        // Execute a database query that returns a data reader
        public IDataReader ExecuteReader(DbCommand command)
        {
            // Connection must be open
            if (!IsConnectionOpen)
                throw new InvalidOperationException("ExecuteReader requires an open connection.");

            // A null command also fails here, with InvalidCastException rather than
            // ArgumentNullException.
            var cmd = command as SqlCommand;
            if (cmd == null)
                throw new InvalidCastException("'command' is not a SqlCommand.");

            var sql = GetType().FullName + ".ExecuteReader";

            // The caller owns the returned reader and must dispose it while the connection is
            // still open; the method neither opens nor closes the connection, because closing
            // would end the reader.
            SqlDataReader reader = null;
            try
            {
                // Set the command properties
                command.Connection = _connection;
                if (IsInTransaction)
                    command.Transaction = _transaction;

                // Execute the reader
                reader = cmd.ExecuteReader();

                // Reset the command
                if (IsInTransaction)
                    command.Transaction = null;
                command.Connection = null;
            }
            catch (SqlException e)
            {
                ProcessSqlException(e, command, sql);
            }
            catch (Exception e)
            {
                throw new DataAccessException(command, sql, e);
            }
            return reader;
        }

        // Executes a query that returns a unique value
        public object ExecuteScalar(DbCommand command)
        {
            // Sanity check
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            var sql = GetType().FullName + ".ExecuteScalar";
            object result = null;
            var openConnection = !IsConnectionOpen;
            try
            {
                // Open the connection
                if (openConnection)
                    OpenConnection();

                // Set the command properties
                command.Connection = _connection;
                if (IsInTransaction)
                    command.Transaction = _transaction;

                // Execute the command
                result = command.ExecuteScalar();
                // Detaching happens only after a successful execution.
                if (IsInTransaction)
                    command.Transaction = null;
                command.Connection = null;
            }
            catch (SqlException e)
            {
                ProcessSqlException(e, command, sql);
            }
            catch (Exception e)
            {
                throw new DataAccessException(command, sql, e);
            }
            finally
            {
                if (openConnection)
                    CloseConnection();
            }
            // The first column of the first row, or null when the query returned no rows.
            return result;
        }

        // Explicitely opens the connection
        public void OpenConnection()
        {
            // Opens only when the connection is not already open, so repeated calls are harmless.
            if (_connection.State != ConnectionState.Open)
                _connection.Open();
        }

        // Rollbacks the database transaction
        public void RollbackTransaction()
        {
            if (_transaction != null)
            {
                _transaction.Rollback();
                _transaction.Dispose();
                _transaction = null;
            }
        }

        #endregion

        #region Private methods

        // Process the sql errors
        // Sort out few common cases before rethrowing the exception as
        // a data-access exception
        private void ProcessSqlException(SqlException e, DbCommand c, string s)
        {
            // Only a null exception returns here; every other path throws, so the callers' catch
            // blocks never fall through to their return.
            if (e == null)
                return;

            switch (e.Number)
            {
                // PK Violation
                case 2601:
                case 2627:
                    // 2601 is a duplicate key in a unique index and 2627 a violation of a unique
                    // or primary key constraint; both map to the same exception.
                    throw new DuplicatedPrimaryKeyException(c, s, WrapSqlException(e));
                // Constraint violation
                case 547:
                    throw new ConstraintViolationException(c, s, WrapSqlException(e));
                // 207 is an invalid column name and 208 an invalid object name.
                case 207:
                case 208:
                    throw new DatabaseObjectNotFoundException(c, s, WrapSqlException(e));
                default:
                    // Every other error number becomes a generic DataAccessException with the same
                    // detail.
                    throw new DataAccessException(c, s, WrapSqlException(e));
            }
        }

        // Wraps a SQL exception with a data-access exception
        private static DataAccessException WrapSqlException(SqlException e)
        {
            if (e == null)
                return null;
            // The header takes Number, Class, State and LineNumber from the exception itself,
            // which SqlException takes from its first error, so the loop below starts at index 1.
            var format = "{0}, Number = {1}, Level = {2}, State = {3}, Line = {4}";
            var errorFormat = "\t{0,2}, Error = {1} Number = {2}, Level = {3}, State = {4}, Line = {5}";
            var sb = new StringBuilder(512);
            // Newlines inside messages are replaced with spaces so each error occupies one line of
            // the result.
            sb.AppendFormat(format, e.Message.Replace(Environment.NewLine, " "), e.Number, e.Class, e.State, e.LineNumber);
            if (e.Errors.Count > 1)
            {
                sb.AppendLine();
                sb.Append("Errors");
                // With three errors the text is the header, then "Errors", then two tab-indented
                // lines whose index is right-aligned in two characters as " 1" and " 2".
                for (var i = 1; i < e.Errors.Count; i++)
                {
                    sb.AppendLine();
                    sb.AppendFormat(errorFormat, i, e.Errors[i].Message.Replace(Environment.NewLine, " "), e.Errors[i].Number, e.Errors[i].Class, e.Errors[i].State, e.Errors[i].LineNumber);
                }
            }
            // The returned wrapper becomes the inner exception of the typed exception that
            // ProcessSqlException throws, with the original SqlException nested inside it.
            return new DataAccessException(sb.ToString(), e.Source, e);
        }

        #endregion
    }
}
