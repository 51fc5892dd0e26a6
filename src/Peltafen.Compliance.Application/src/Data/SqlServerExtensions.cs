/*
 * Runs hand-built ADO.NET commands on the connection behind an EF Core DatabaseFacade, so they
 * share the context's connection and current transaction. The two DatabaseFacade methods open that
 * connection if needed, attach it and any current transaction to the command, and execute. They
 * detach both again in finally. The id-returning variants read the first Output parameter as the
 * new key, and ExecuteNonQueryAndGetId leaves connection and transaction setup to its caller.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Data;
using System.Data.Common;

namespace Peltafen.Compliance.Data
{
    public static class SqlServerExtensions
    {
        public static int ExecuteCommand(this DatabaseFacade database, DbCommand command)
        {
            if (database == null)
                throw new ArgumentNullException(nameof(database));

            if (command == null)
                throw new ArgumentNullException(nameof(command));

            try
            {
                DbConnection conn = database.GetDbConnection();

                // An open connection is reused as it is; a connection opened here is not closed by
                // this method.
                if (conn.State != ConnectionState.Open)
                    conn.Open();

                command.Connection = conn;
                // With no current EF Core transaction this sets null. Otherwise the command joins
                // that transaction, which SQL Server requires while a local transaction is active
                // on the connection.
                command.Transaction = database.CurrentTransaction?.GetDbTransaction();
                return command.ExecuteNonQuery();
            }
            finally
            {
                // Detaching in finally, even after a failure, leaves the command without the
                // context's connection and transaction, so it can be disposed or reused.
                command.Transaction = null;
                command.Connection = null;
            }
        }

        public static TPrimaryKey ExecuteCommandAndGetId<TPrimaryKey>(this DatabaseFacade database, DbCommand command)
        {
            if (database == null)
                throw new ArgumentNullException(nameof(database));

            if (command == null)
                throw new ArgumentNullException(nameof(command));

            try
            {
                DbConnection conn = database.GetDbConnection();

                if (conn.State != ConnectionState.Open)
                    conn.Open();

                command.Connection = conn;
                command.Transaction = database.CurrentTransaction?.GetDbTransaction();
                command.ExecuteNonQuery();
                // Only a parameter with Direction Output counts, and the first one wins.
                // InputOutput and ReturnValue parameters are skipped, and with no Output parameter
                // the result is default(TPrimaryKey), for example 0 for int.
                foreach (SqlParameter p in command.Parameters)
                    if (p.Direction == ParameterDirection.Output)
                        return (TPrimaryKey)p.Value;
                return default(TPrimaryKey);
            }
            finally
            {
                command.Transaction = null;
                command.Connection = null;
            }
        }

        /// <summary>
        /// Same output-parameter rule as above, but the caller must already have given the command
        /// an open connection and any transaction.
        /// </summary>
        public static TPrimaryKey ExecuteNonQueryAndGetId<TPrimaryKey>(this DbCommand command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            command.ExecuteNonQuery();
            foreach (SqlParameter p in command.Parameters)
                if (p.Direction == ParameterDirection.Output)
                    return (TPrimaryKey)p.Value;
            return default(TPrimaryKey);
        }
    }
}
