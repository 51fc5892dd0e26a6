/*
 * Turns a SelectStatement into SQL Server SELECT text and adds the values it needs to the
 * DbCommand's parameters as the text is built. BuildCommandText writes the clauses in a fixed
 * order: the select list (or COUNT(1)), FROM with a NOLOCK hint, joins, WHERE, an optional tenant
 * filter, then GROUP BY and ORDER BY. BuildCountStatement and AppendConditionForTenantId set flags
 * that only the next BuildCommandText call reads, and that call then resets them, so they must be
 * set again before each build. Each select column is rendered according to its runtime type, and
 * form columns read values out of JSON through JSON_VALUE.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace Peltafen.Compliance.Data.Query
{
    public class SqlServerSelectCmdBuilder : SqlServerCmdBuilder<SelectStatement>
    {
        /// <summary>
        /// When true, the next build selects COUNT(1) instead of the column list and skips GROUP BY
        /// and ORDER BY.
        /// </summary>
        private bool _buildCountStatement;

        /// <summary>
        /// Arms the TenantId filter for the next build; _tenantId is read only while this is true.
        /// </summary>
        private bool _appendTenantId;

        /// <summary>
        /// Holds -1 while no tenant filter is pending.
        /// </summary>
        private int _tenantId;

        public SqlServerSelectCmdBuilder()
        {
            _buildCountStatement = false;
            _appendTenantId = false;
            _tenantId = -1;
        }

        /// <summary>
        /// Validates the id first, so an invalid id throws before any state changes. The filter
        /// applies to the next BuildCommandText call only, and the builder is returned for
        /// chaining.
        /// </summary>
        public SqlServerSelectCmdBuilder AppendConditionForTenantId(int tenantId)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            _tenantId = tenantId;
            _appendTenantId = true;

            return this;
        }

        public override string BuildCommandText(SelectStatement statement, DbCommand command)
        {
            if (statement == null)
            {
                throw new ArgumentNullException(nameof(statement));
            }
            if (statement.Columns.Count == 0)
            {
                throw new InvalidOperationException("The InsertStatement does not have any columns.");
            }
            // Joins can make bare column names ambiguous, so any relation forces alias-qualified
            // columns. This changes the caller's statement object, not a copy.
            if (statement.Relations.Count > 0)
            {
                statement.UseAlias = true;
            }

            StringBuilder builder = new StringBuilder(2048);
            builder.Append("SELECT");
            if (_buildCountStatement)
            {
                builder.Append(" COUNT(1)");
            }
            else
            {
                AddModifiers(statement, builder);
                AddColumns(statement, builder);
            }
            builder.Append(" FROM");
            builder.Append($" [{statement.DatabaseObject.Schema}].[{statement.DatabaseObject.Name}]");
            if (statement.UseAlias)
            {
                // Without an explicit alias the table name doubles as the alias, e.g. [dbo].[Case]
                // [Case], which keeps alias-qualified columns valid.
                builder.Append($" [{statement.DatabaseObject.Alias ?? statement.DatabaseObject.Name}]");
            }
            builder.Append(" WITH (NOLOCK)");
            AddRelations(statement, command, builder);
            AddWhereConditions(statement, command, builder);
            // Parameters held on the statement are added under their own keys after the join and
            // WHERE text has been written.
            foreach (var parameter in statement.Parameters)
            {
                command.Parameters.Add(CreateSqlParameter(parameter.Key, parameter.Value.Type, parameter.Value.Value));
            }
            // The tenant predicate goes after the WHERE group that AddWhereConditions closed. With
            // no conditions it opens its own WHERE, and otherwise it joins with AND, e.g. WHERE
            // (...) AND ([c].[TenantId] = @p_TenantId_3). The post-increment counter keeps the
            // parameter name unique within the command.
            if (_appendTenantId)
            {
                string parameterName = $"@p_TenantId_{_parameterCounter++}";
                if (statement.WhereConditions.Count == 0)
                {
                    builder.Append(" WHERE (");

                    BuildColumnWithOrWithoutAlias(builder, statement.DatabaseObject, "TenantId", statement.UseAlias);
                    builder.Append(' ');
                    builder.Append('=');
                    builder.Append(' ');
                    builder.Append(parameterName);
                    builder.Append(')');
                }
                else
                {
                    builder.Append(" AND (");

                    BuildColumnWithOrWithoutAlias(builder, statement.DatabaseObject, "TenantId", statement.UseAlias);
                    builder.Append(' ');
                    builder.Append('=');
                    builder.Append(' ');
                    builder.Append(parameterName);
                    builder.Append(')');
                }
                command.Parameters.Add(CreateSqlParameter(parameterName, DataType.Int32, _tenantId));
            }
            // A count query yields one row for the whole filtered set, so grouping and ordering
            // are left out.
            if (!_buildCountStatement)
            {
                AddGroupByColumns(statement, builder);
                AddOrderByColumns(statement, builder);
            }

            // Resetting here keeps a reused builder from carrying count or tenant settings into
            // the next statement. If an exception is thrown earlier, the flags stay set for the
            // following call.
            _buildCountStatement = false;
            _appendTenantId = false;
            _tenantId = -1;

            return builder.ToString();
        }

        /// <summary>
        /// Makes the next BuildCommandText produce SELECT COUNT(1) with the same FROM, joins and
        /// filters, and returns the builder for chaining.
        /// </summary>
        public SqlServerSelectCmdBuilder BuildCountStatement()
        {
            _buildCountStatement = true;
            return this;
        }

        /// <summary>
        /// The column's own DatabaseObject wins over the statement's main table for qualification.
        /// An AS alias is added only when Name and ColumnName differ ignoring case, so "CreatedOn"
        /// against "createdon" gets none.
        /// </summary>
        private void AddColumn(SelectStatement statement, StringBuilder builder, Column column)
        {
            DatabaseObject databaseObject = column.DatabaseObject ?? statement.DatabaseObject;
            BuildColumnWithOrWithoutAlias(builder, databaseObject, column.ColumnName, statement.UseAlias);
            if (!string.Equals(column.Name, column.ColumnName, StringComparison.OrdinalIgnoreCase))
            {
                builder.Append($" AS [{column.Name}]");
            }
        }

        /// <summary>
        /// Renders a CASE that maps the stored JSON option value to its display text, or to its
        /// numeric RiskLevel when OperateOnRiskLevel is set. Single quotes in the path, values and
        /// texts are doubled to keep the literals intact. With one option {Value "y", Text "Yes"}
        /// and path $.q the output is CASE JSON_VALUE([f].[Data], '$.q') WHEN 'y' THEN 'Yes' ELSE
        /// NULL END AS [Q].
        /// </summary>
        private void AddColumn(SelectStatement statement, StringBuilder builder, DynFormOptionsJsonValueColumn column)
        {
            DatabaseObject databaseObject = column.DatabaseObject ?? statement.DatabaseObject;

            builder.Append("CASE JSON_VALUE(");
            BuildColumnWithOrWithoutAlias(builder, databaseObject, column.ColumnName, statement.UseAlias);
            builder.Append($", '{column.Path?.Replace("'", "''")}')");
            if (column.Options.Count > 0)
            {
                for (int i = 0; i < column.Options.Count; i++)
                {
                    var sqlValue = column.Options[i].Value.Replace("'", "''");
                    builder.Append($" WHEN '{sqlValue}'");

                    if (column.OperateOnRiskLevel)
                    {
                        // RiskLevel is written unquoted, so this branch yields numbers rather than
                        // strings.
                        builder.Append($" THEN {column.Options[i].RiskLevel}");
                    }
                    else
                    {
                        var sqlText = column.Options[i].Text.Replace("'", "''");
                        builder.Append($" THEN '{sqlText}'");
                    }
                }
            }
            else
            {
                // With no options the CASE still needs a WHEN branch to be valid SQL. Comparing
                // against NULL never matches, so the column is always NULL.
                builder.Append(" WHEN NULL THEN NULL");
            }
            builder.Append($" ELSE NULL END AS [{column.Name}]");
        }

        /// <summary>
        /// Picks the SQL conversion from the column's declared Type, so the value comes back as a
        /// typed result instead of JSON text. A null Path renders as an empty literal ''.
        /// </summary>
        private void AddColumn(SelectStatement statement, StringBuilder builder, DynFormJsonValueColumn column)
        {
            DatabaseObject databaseObject = column.DatabaseObject ?? statement.DatabaseObject;
            if (column.Type == DataType.Boolean)
            {
                builder.Append("CASE JSON_VALUE(");
                BuildColumnWithOrWithoutAlias(builder, databaseObject, column.ColumnName, statement.UseAlias);
                builder.Append($", '{column.Path?.Replace("'", "''")}') WHEN 'TRUE' THEN 1 ELSE 0 END AS [{column.Name}]");
            }
            else if (column.Type == DataType.DateTime)
            {
                // Style 127 parses ISO 8601 strings such as 2020-01-31T10:00:00Z.
                builder.Append("CONVERT(DATETIME2, JSON_VALUE(");
                BuildColumnWithOrWithoutAlias(builder, databaseObject, column.ColumnName, statement.UseAlias);
                builder.Append($", '{column.Path?.Replace("'", "''")}'), 127) AS [{column.Name}]");
            }
            else if (column.Type == DataType.Decimal)
            {
                builder.Append("CONVERT(DECIMAL(18,2), JSON_VALUE(");
                BuildColumnWithOrWithoutAlias(builder, databaseObject, column.ColumnName, statement.UseAlias);
                builder.Append($", '{column.Path?.Replace("'", "''")}')) AS [{column.Name}]");
            }
            else if (column.Type == DataType.Int32)
            {
                // The value goes through DECIMAL(18,2) first so that numbers written with a
                // fraction can still be read. CAST to INT then truncates, so "3.7" becomes 3.70
                // and then 3.
                builder.Append("CAST(CONVERT(DECIMAL(18,2), JSON_VALUE(");
                BuildColumnWithOrWithoutAlias(builder, databaseObject, column.ColumnName, statement.UseAlias);
                builder.Append($", '{column.Path?.Replace("'", "''")}')) AS INT) AS [{column.Name}]");
            }
            else
            {
                builder.Append("JSON_VALUE(");
                BuildColumnWithOrWithoutAlias(builder, databaseObject, column.ColumnName, statement.UseAlias);
                builder.Append($", '{column.Path?.Replace("'", "''")}') AS [{column.Name}]");
            }
        }

        /// <summary>
        /// The two JSON column types are tested before the general Column case, and any other
        /// column type throws. The first column gets a plain space and every later one gets " , ".
        /// </summary>
        private void AddColumns(SelectStatement statement, StringBuilder builder)
        {
            string prefix = " ";
            for (int i = 0; i < statement.Columns.Count; i++)
            {
                builder.Append(prefix);

                if (statement.Columns[i] is DynFormOptionsJsonValueColumn dynFormOptionsJsonValueColumn)
                {
                    AddColumn(statement, builder, dynFormOptionsJsonValueColumn);
                }
                else if (statement.Columns[i] is DynFormJsonValueColumn dynFormJsonValueColumn)
                {
                    AddColumn(statement, builder, dynFormJsonValueColumn);
                }
                else if (statement.Columns[i] is Column column)
                {
                    AddColumn(statement, builder, column);
                }
                else
                {
                    throw new InvalidOperationException("Column type: " + statement.Columns[i].GetType().Name + " not supported.");
                }

                if (prefix == " ")
                {
                    prefix = " , ";
                }
            }
        }

        /// <summary>
        /// Group columns are qualified the same way as select columns but never get an AS alias.
        /// </summary>
        private void AddGroupByColumns(SelectStatement statement, StringBuilder builder)
        {
            if (statement.GroupColumns.Count > 0)
            {
                builder.Append(" GROUP BY");
                string prefix = " ";
                for (int i = 0; i < statement.GroupColumns.Count; i++)
                {
                    DatabaseObject databaseObject = statement.GroupColumns[i].DatabaseObject ?? statement.DatabaseObject;
                    builder.Append(prefix);
                    BuildColumnWithOrWithoutAlias(builder, databaseObject, statement.GroupColumns[i].ColumnName, statement.UseAlias);

                    if (prefix == " ")
                    {
                        prefix = " , ";
                    }
                }
            }
        }

        /// <summary>
        /// Modifiers are written in list order, so Distinct followed by Top(10) gives " DISTINCT
        /// TOP(10)". TOP's Expression is inserted exactly as given, and other modifier types add
        /// nothing.
        /// </summary>
        private static void AddModifiers(SelectStatement statement, StringBuilder builder)
        {
            if (statement.Modifiers.Count > 0)
            {
                for (int i = 0; i < statement.Modifiers.Count; i++)
                {
                    Modifier modifier = statement.Modifiers[i];
                    if (modifier is ScopeModifier scopeModifier)
                    {
                        builder.Append(scopeModifier.Scope == ScopeType.Distinct ? " DISTINCT" : " ALL");
                    }
                    else if (modifier is TopModifier topModifier)
                    {
                        builder.Append($" TOP({topModifier.Expression})");
                    }
                }
            }
        }

        /// <summary>
        /// Ascending is SQL Server's default, so only descending columns get a keyword.
        /// </summary>
        private void AddOrderByColumns(SelectStatement statement, StringBuilder builder)
        {
            if (statement.OrderColumns.Count > 0)
            {
                builder.Append(" ORDER BY");
                string prefix = " ";
                for (int i = 0; i < statement.OrderColumns.Count; i++)
                {
                    DatabaseObject databaseObject = statement.OrderColumns[i].DatabaseObject ?? statement.DatabaseObject;
                    builder.Append(prefix);
                    BuildColumnWithOrWithoutAlias(builder, databaseObject, statement.OrderColumns[i].ColumnName, statement.UseAlias);

                    if (statement.OrderColumns[i].Direction == SortDirection.Descending)
                    {
                        builder.Append(" DESC");
                    }

                    if (prefix == " ")
                    {
                        prefix = " , ";
                    }
                }
            }
        }

        /// <summary>
        /// A relation type outside the three cases writes a bare JOIN, which SQL Server treats as
        /// INNER. Unlike the main table, the relation's Alias is used as-is with no fallback to its
        /// name. Each predicate is rendered by BuildPredicate in order, with nothing inserted
        /// between them.
        /// </summary>
        private void AddRelations(SelectStatement statement, DbCommand command, StringBuilder builder)
        {
            if (statement.Relations.Count == 0)
            {
                return;
            }

            for (int i = 0; i < statement.Relations.Count; i++)
            {
                Relation relation = statement.Relations[i];
                switch (relation.Type)
                {
                    case RelationType.Inner:
                        builder.Append(" INNER");
                        break;
                    case RelationType.Left:
                        builder.Append(" LEFT");
                        break;
                    case RelationType.Right:
                        builder.Append(" RIGHT");
                        break;
                }

                builder.Append(" JOIN ");
                builder.Append($"[{relation.DatabaseObject.Schema}].[{relation.DatabaseObject.Name}]");
                builder.Append(' ');

                builder.Append($"[{relation.DatabaseObject.Alias}]");
                builder.Append(" ON ");

                foreach (var predicate in relation.Predicates)
                {
                    BuildPredicate(statement, command, builder, predicate);
                }
            }
        }

        /// <summary>
        /// All conditions share one parenthesised group. Nothing is written when there are none,
        /// and BuildCommandText relies on that to decide whether the tenant filter opens its own
        /// WHERE.
        /// </summary>
        private void AddWhereConditions(SelectStatement statement, DbCommand command, StringBuilder builder)
        {
            if (statement.WhereConditions.Count == 0)
            {
                return;
            }

            builder.Append(" WHERE (");

            foreach (var whereCondition in statement.WhereConditions)
            {
                BuildSearchCondition(statement, command, builder, whereCondition);
            }

            builder.Append(')');
        }
    }
}
