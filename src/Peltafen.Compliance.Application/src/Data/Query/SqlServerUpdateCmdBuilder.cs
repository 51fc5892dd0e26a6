/*
 * Turns an UpdateStatement into an UPDATE … SET … WHERE command text for SQL Server, adding one
 * parameter to the DbCommand for each non-null value. It throws on a statement with no columns or
 * with no WHERE condition, so it never produces an unfiltered update.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace Peltafen.Compliance.Data.Query
{
    public class SqlServerUpdateCmdBuilder : SqlServerCmdBuilder<UpdateStatement>
    {
        public override string BuildCommandText(UpdateStatement statement, DbCommand command)
        {
            if (statement == null)
            {
                throw new ArgumentNullException(nameof(statement));
            }
            if (statement.Columns.Count == 0)
            {
                throw new InvalidOperationException("The UpdateStatement does not have any columns.");
            }

            StringBuilder builder = new StringBuilder(2048);
            builder.Append($"UPDATE [{statement.DatabaseObject.Schema}].[{statement.DatabaseObject.Name}] SET");
            AddColumns(statement, command, builder);
            AddWhereConditions(statement, command, builder);
            return builder.ToString();
        }

        /// <summary>
        /// Duplicates are detected by Name and the first occurrence wins, but the SET target
        /// written is ColumnName. A null value becomes the literal NULL with no parameter. When
        /// command is null, only the text is built and the parameters are skipped.
        /// </summary>
        private void AddColumns(UpdateStatement statement, DbCommand command, StringBuilder builder)
        {
            builder.Append(' ');
            string prefix = string.Empty;
            List<string> uniqueColumns = new List<string>(statement.Columns.Count);
            for (int i = 0; i < statement.Columns.Count; i++)
            {
                SetColumn column = statement.Columns[i];
                if (uniqueColumns.Contains(column.Name))
                {
                    continue;
                }
                uniqueColumns.Add(column.Name);
                builder.Append(prefix);
                if (statement.UseAlias)
                {
                    // Qualification uses the table name, not an alias, matching the unaliased
                    // UPDATE target.
                    builder.Append($"[{statement.DatabaseObject.Name}].");
                }
                builder.Append('[');
                builder.Append(column.ColumnName);
                builder.Append(']');
                builder.Append(" = ");
                if (column.Value == null)
                {
                    builder.Append("NULL");
                }
                else
                {
                    string ctrlID = "@" + column.ParameterName;
                    builder.Append(ctrlID);
                    command?.Parameters.Add(CreateSqlParameter(ctrlID, column.Type, column.Value));
                }
                // The prefix is empty for the first column only, after which items are separated
                // by " , ".
                if (string.IsNullOrWhiteSpace(prefix))
                {
                    prefix = " , ";
                }
            }
        }

        /// <summary>
        /// Rejecting an empty condition list is what prevents an update of every row. The
        /// conditions are wrapped in one parenthesised group.
        /// </summary>
        private void AddWhereConditions(UpdateStatement statement, DbCommand command, StringBuilder builder)
        {
            if (statement.WhereConditions.Count == 0)
            {
                throw new InvalidOperationException("Update statement without a WHERE condition is not allowed.");
            }

            builder.Append(" WHERE (");
            for (int i = 0; i < statement.WhereConditions.Count; i++)
            {
                BuildSearchCondition(statement, command, builder, statement.WhereConditions[i]);
            }
            builder.Append(')');
        }
    }
}
