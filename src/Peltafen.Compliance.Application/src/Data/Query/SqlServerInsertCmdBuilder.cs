/*
 * Builds a parameterized INSERT INTO [schema].[name] (columns) VALUES (@params) for one row,
 * leaving any autonumeric column out of both lists. Each column value becomes a parameter named
 * '@' plus the column's ParameterName, added to the command while the text is built. When the
 * statement has an autonumeric column and a command is supplied, the text also stores
 * SCOPE_IDENTITY() in the output parameter @IdentityOutput, which the caller reads after
 * execution.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Uses the base class's CreateSqlParameter and GetDbType, but none of its predicate writers.
    /// </summary>
    public class SqlServerInsertCmdBuilder : SqlServerCmdBuilder<InsertStatement>
    {
        public override string BuildCommandText(InsertStatement statement, DbCommand command)
        {
            if (statement == null)
            {
                throw new ArgumentNullException(nameof(statement));
            }
            else if (statement.Columns.Count == 0)
            {
                // A statement whose only column is autonumeric passes this check and produces
                // empty lists, () and VALUES ().
                throw new InvalidOperationException("The InsertStatement does not have any columns.");
            }

            StringBuilder builder = new StringBuilder(2048);
            builder.Append($"INSERT INTO [{statement.DatabaseObject.Schema}].[{statement.DatabaseObject.Name}]");

            // Add columns
            AddColumns(statement, builder);

            // Add values
            AddValues(statement, command, builder);

            // Only if we are inserting 1 record in an autonumeric column.
            AutonumericColumn idcol = (AutonumericColumn)statement.Columns.FirstOrDefault(col => col is AutonumericColumn);

            // Only the first autonumeric column is used. With a null command both the identity
            // clause and all parameters in AddValues are skipped, so only the text is produced.
            if (idcol != null && command  != null)
            {
                builder.Append(';');
                // SCOPE_IDENTITY() returns the identity generated in this scope, so inserts made
                // by triggers on other tables do not change it.
                builder.Append(" SET @IdentityOutput = SCOPE_IDENTITY();");

                // Use the autonumeric column in the select statement.
                SqlDbType dbType = this.GetDbType(idcol.Type);

                // Typed from the autonumeric column's DataType through GetDbType; as an output
                // parameter it passes no value in.
                SqlParameter parameter = new SqlParameter()
                {
                    ParameterName = "@IdentityOutput",
                    SqlDbType = dbType,
                    Direction = ParameterDirection.Output,
                };

                command.Parameters.Add(parameter);
            }

            return builder.ToString();
        }

        private static void AddColumns(InsertStatement statement, StringBuilder builder)
        {
            builder.Append(' ');
            builder.Append('(');
            SetColumn col;
            string separator = "";

            // Add columns to values.
            for (int i = 0; i < statement.Columns.Count; i++)
            {
                col = statement.Columns[i];

                if (!(col is AutonumericColumn))
                {
                    builder.Append(separator);
                    builder.Append('[');
                    builder.Append(col.ColumnName);
                    builder.Append(']');

                    // The separator is set after the first written column, so columns Name and
                    // Code give ([Name] , [Code]).
                    if (string.IsNullOrWhiteSpace(separator))
                    {
                        separator = " , ";
                    }
                }
            }

            builder.Append(')');
        }

        private void AddValues(InsertStatement statement, DbCommand command, StringBuilder builder)
        {
            builder.Append(" VALUES (");
            SetColumn col;
            string separator = "";

            // Add columns to values.
            for (int i = 0; i < statement.Columns.Count; i++)
            {
                col = statement.Columns[i];

                if (!(col is AutonumericColumn))
                {
                    // Names use ParameterName directly, without the base class's counter, so each
                    // column's ParameterName has to be distinct within the statement.
                    string parameterName = '@' + col.ParameterName;
                    builder.Append(separator);
                    builder.Append(parameterName);

                    if (string.IsNullOrWhiteSpace(separator))
                    {
                        separator = " , ";
                    }

                    // The order matches AddColumns because both loops walk Columns and skip the
                    // same autonumeric entries.
                    command?.Parameters.Add(CreateSqlParameter(parameterName, col.Type, col.Value));
                }
            }

            builder.Append(')');
        }


    }
}
