/*
 * Turns statement objects into parameterized SQL Server command text. A subclass supplies
 * BuildCommandText, and the shared helpers here write bracketed column references, predicates and
 * comparison operators into a StringBuilder while adding matching SqlParameters to the same
 * DbCommand. BuildCommand creates the command first and hands it to BuildCommandText, so the text
 * and its parameters are produced together. Predicates are dispatched by runtime type, and search
 * conditions recurse back into that dispatch, so nested groups of any depth come out in list
 * order. Generated parameter names take a suffix from _parameterCounter, which the context-based
 * BuildCommand resets before each build.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.DynamicForms.Configuration;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Generic over the statement type so that each subclass builds one kind of statement.
    /// Predicate writing is shared by all of them and is reached through BuildPredicate and
    /// BuildSearchCondition.
    /// </summary>
    public abstract class SqlServerCmdBuilder<TStatement> where TStatement : Statement
    {

        protected int _parameterCounter;

        /// <summary>
        /// Constructs the text of the SQL command.
        /// </summary>
        /// <param name="statement">The statement.</param>
        /// <returns>System.String.</returns>
        public abstract string BuildCommandText(TStatement statement, DbCommand command);

        /// <summary>
        /// Constructs the SQL command.
        /// </summary>
        /// <param name="statement">The statement.</param>
        /// <returns>DbCommand.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public virtual DbCommand BuildCommand(TStatement statement)
        {
            if (statement == null)
            {
                throw new ArgumentNullException(nameof(statement));
            }

            // A SqlCommand with no connection, so one has to be attached before it can execute.
            // The command exists before the text is built because BuildCommandText adds parameters
            // to it.
            SqlCommand command = new SqlCommand
            {
                CommandType = CommandType.Text
            };

            // Unlike the context overload, this one leaves _parameterCounter as it is, so suffixes
            // continue from any earlier build on this instance.
            command.CommandText = this.BuildCommandText(statement, command);

            return command;
        }

        public virtual DbCommand BuildCommand(ComplianceDbContext cntx, TStatement statement)
        {
            if (cntx == null)
            {
                throw new ArgumentNullException(nameof(cntx));
            }
            if (statement == null)
            {
                throw new ArgumentNullException(nameof(statement));
            }

            // Restarting at zero makes the first generated parameter of each command built this
            // way end in _0.
            _parameterCounter = 0;

            // The command is created from the context's own connection, so it is bound to that
            // connection; BuildCommandText still creates SqlParameter objects for it.
            DbCommand command = cntx.Database.GetDbConnection().CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = this.BuildCommandText(statement, command);

            return command;
        }

        /// <summary>
        /// Writes a bracketed reference. With useAlias it uses the object's alias and falls back to
        /// its name when the alias is null: alias t and column Id give [t].[Id], and name Orders
        /// with no alias gives [Orders].[Id]. Without useAlias it writes just [Id]. The schema is
        /// never written here.
        /// </summary>
        protected virtual void BuildColumnWithOrWithoutAlias(StringBuilder builder, DatabaseObject databaseObject, string columnName, bool useAlias)
        {

            if (useAlias)
            {
                builder.Append('[');
                builder.Append(databaseObject.Alias ?? databaseObject.Name);
                builder.Append(']');
                builder.Append('.');
                builder.Append('[');
                builder.Append(columnName);
                builder.Append(']');
            }
            else
            {
                builder.Append('[');
                builder.Append(columnName);
                builder.Append(']');
            }
        }

        /// <summary>
        /// Chooses the writer by runtime type, testing the types in this fixed order so that the
        /// first match wins. Any other predicate type raises InvalidOperationException naming that
        /// type. SearchCondition goes to BuildSearchCondition, which calls back here for its
        /// children.
        /// </summary>
        protected virtual void BuildPredicate(TStatement statement, DbCommand command, StringBuilder builder, Predicate predicate)
        {
            if (predicate is SearchCondition)
            {
                this.BuildSearchCondition(statement, command,builder, (SearchCondition)predicate);
            }
            else if (predicate is ColumnPredicate)
            {
                this.BuildPredicate(statement, builder, (ColumnPredicate)predicate);
            }
            else if (predicate is DynFormJsonValuePredicate)
            {
                this.BuildPredicate(statement, command, builder, (DynFormJsonValuePredicate)predicate);
            }
            else if (predicate is DynFormOptionsJsonValuePredicate)
            {
                this.BuildPredicate(statement, command, builder, (DynFormOptionsJsonValuePredicate)predicate);
            }
            else if (predicate is SqlColumnPredicate)
            {
                this.BuildPredicate(statement, builder, (SqlColumnPredicate)predicate);
            }
            else if (predicate is SqlPredicate)
            {
                this.BuildPredicate(statement, builder, (SqlPredicate)predicate);
            }
            else if (predicate is SqlValuePredicate)
            {
                this.BuildPredicate(command, builder, (SqlValuePredicate)predicate);
            }
            else if (predicate is ValuePredicate)
            {
                this.BuildPredicate(statement, command, builder, (ValuePredicate)predicate);
            }
            else if (predicate is SqlTextPredicate)
            {
                this.BuildPredicate(command, builder, (SqlTextPredicate)predicate);
            }
            else
            {
                throw new InvalidOperationException($"Predicate type: {predicate.GetType().Name} no supported.");
            }
        }


        /// <summary>
        /// Column-to-column comparison with no parameters, e.g. [a].[Id] = [b].[OrderId]. Each side
        /// falls back to the statement's object when its column has none. As in every writer here,
        /// a Relation of And writes ' AND ' and any other non-None value writes ' OR ', ahead of
        /// the optional opening parenthesis.
        /// </summary>
        private void BuildPredicate(TStatement statement, StringBuilder builder, ColumnPredicate predicate)
        {
            //If it does have a relational operator, then add.
            if (predicate.Relation != RelationalOperator.None)
            {
                builder.Append(' ');
                builder.Append(predicate.Relation == RelationalOperator.And ? "AND" : "OR");
                builder.Append(' ');
            }

            if (predicate.UseParenthesis)
            {
                builder.Append('(');
            }


            this.BuildColumnWithOrWithoutAlias(builder, predicate.LeftColumn.DatabaseObject ?? statement.DatabaseObject,
                  predicate.LeftColumn.ColumnName, statement.UseAlias);

            // Add comparison
            builder.Append(' ');
            builder.Append(this.GetComparisonOperatorString(predicate.Comparison));

            builder.Append(' ');
            this.BuildColumnWithOrWithoutAlias(builder, predicate.RightColumn.DatabaseObject ?? statement.DatabaseObject,
                  predicate.RightColumn.ColumnName, statement.UseAlias);

            if (predicate.UseParenthesis)
            {
                builder.Append(')');
            }
        }

        /// <summary>
        /// Compares a value read from JSON text stored in a column, using JSON_VALUE with the
        /// column's Path. Single quotes in the path are doubled so it stays inside its literal. The
        /// column type picks a wrapper so that the comparison is typed rather than textual.
        /// </summary>
        private void BuildPredicate(TStatement statement, DbCommand command, StringBuilder builder, DynFormJsonValuePredicate predicate)
        {

            DatabaseObject databaseObject = predicate.Column.DatabaseObject ?? statement.DatabaseObject;

            //If it does have a relational operator, then add.
            if (predicate.Relation != RelationalOperator.None)
            {
                builder.Append(' ');
                builder.Append(predicate.Relation == RelationalOperator.And ? "AND" : "OR");
                builder.Append(' ');
            }

            if (predicate.UseParenthesis)
            {
                builder.Append('(');
            }

            // Add column
            if (predicate.Column.Type == DataType.Bit)
            {
                // JSON_VALUE returns text, so for a Bit column 'TRUE' maps to 1 and every other
                // result, NULL included, maps to 0.
                builder.Append("CASE JSON_VALUE(");
                this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                    predicate.Column.ColumnName, statement.UseAlias);
                builder.Append($", '{EscapeStringLiteral(predicate.Column.Path)}') WHEN 'TRUE' THEN 1 ELSE 0 END");
            }
            else if (predicate.Column.Type == DataType.DateTime)
            {
                // Style 127 makes CONVERT read the text as ISO 8601 before the value is compared
                // as a DATETIME2.
                builder.Append("CONVERT(DATETIME2, JSON_VALUE(");
                this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                    predicate.Column.ColumnName, statement.UseAlias);
                builder.Append($", '{EscapeStringLiteral(predicate.Column.Path)}'), 127)");
            }
            else if (predicate.Column.Type == DataType.Decimal)
            {
                builder.Append("CONVERT(DECIMAL(18,2), JSON_VALUE(");
                this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                    predicate.Column.ColumnName, statement.UseAlias);
                builder.Append($", '{EscapeStringLiteral(predicate.Column.Path)}'))");
            }
            else if (predicate.Column.Type == DataType.Int32)
            {
                // Converting to DECIMAL(18,2) first lets text such as '3.7' convert at all; the
                // cast to INT then truncates it to 3.
                builder.Append("CAST(CONVERT(DECIMAL(18,2), JSON_VALUE(");
                this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                    predicate.Column.ColumnName, statement.UseAlias);
                builder.Append($", '{EscapeStringLiteral(predicate.Column.Path)}')) AS INT)");
            }
            else
            {
                builder.Append("JSON_VALUE(");
                this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                    predicate.Column.ColumnName, statement.UseAlias);
                builder.Append($", '{EscapeStringLiteral(predicate.Column.Path)}')");
            }

            // Add comparison
            builder.Append(' ');
            builder.Append(this.GetComparisonOperatorString(predicate.Comparison));

            // Add value
            builder.Append(' ');
            // A Column value is compared against another column of the same resolved object. Any
            // other value, null included, becomes a parameter typed by the JSON column's Type.
            if (predicate.Value is Column valueColumn)
            {
                this.BuildColumnWithOrWithoutAlias(builder, databaseObject, valueColumn.ColumnName, statement.UseAlias);
            }
            else
            {
                // The name is @p_ plus ParameterName (or the column name when that is null) plus
                // the counter: ColumnName Score at counter 4 gives @p_Score_4 and leaves the
                // counter at 5.
                string parameterName = $"@p_{predicate.ParameterName ?? predicate.Column.ColumnName}_{_parameterCounter++}";
                builder.Append(parameterName);
                command.Parameters.Add(CreateSqlParameter(parameterName, predicate.Column.Type,
                    predicate.Value));
            }

            if (predicate.UseParenthesis)
            {
                builder.Append(')');
            }
        }

        /// <summary>
        /// Handles JSON values drawn from a set of options. With OperateOnRiskLevel, the stored
        /// value is mapped to each option's risk level and that number is compared; otherwise the
        /// raw JSON text is compared. In either case the column must be a DynFormJsonValueColumn,
        /// or the cast used to read Path throws.
        /// </summary>
        private void BuildPredicate(TStatement statement, DbCommand command, StringBuilder builder, DynFormOptionsJsonValuePredicate predicate)
        {

            DatabaseObject databaseObject = predicate.Column.DatabaseObject ?? statement.DatabaseObject;

            //If it does have a relational operator, then add.
            if (predicate.Relation != RelationalOperator.None)
            {
                builder.Append(' ');
                builder.Append(predicate.Relation == RelationalOperator.And ? "AND" : "OR");
                builder.Append(' ');
            }

            if (predicate.UseParenthesis)
            {
                builder.Append('(');
            }

            // Add column
            if (predicate.Column.OperateOnRiskLevel)
            {
                //Case
                builder.Append("CASE CAST(CONVERT(DECIMAL(18,2), JSON_VALUE(");
                this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                    predicate.Column.ColumnName, statement.UseAlias);
                // The JSON text goes through DECIMAL(18,2) and is cast to INT, so the CASE tests a
                // whole number. Values that match no option, and NULL, fall through to ELSE 0.
                builder.Append($", '{EscapeStringLiteral(((DynFormJsonValueColumn)predicate.Column).Path)}')) AS INT)");

                // options value and risk level if available
                if (predicate.Column.Options.Count > 0)
                {
                    // Adds one WHEN per option in list order: an option with value 2 and risk
                    // level 5 adds WHEN '2' THEN 5. Quotes in the value are doubled, and the risk
                    // level is written as it is. A simple CASE needs at least one WHEN, so a
                    // placeholder branch is written when there are no options.
                    for (int i = 0; i < predicate.Column.Options.Count; i++)
                    {
                        DynFormOption op = predicate.Column.Options[i];
                        string value = op.Value.Replace("'", "''");
                        builder.Append($" WHEN '{value}' THEN {op.RiskLevel}");
                    }
                }
                else
                {
                    // fallback in case no option exists
                    builder.Append(" WHEN NULL THEN 0");
                }

                //else value / default option
                builder.Append(" ELSE 0 END");

                // Add comparison
                builder.Append(' ');
                builder.Append(this.GetComparisonOperatorString(predicate.Comparison));

                // Add value
                builder.Append(' ');
                if (predicate.Value is Column valueColumn)
                {
                    this.BuildColumnWithOrWithoutAlias(builder, databaseObject, valueColumn.ColumnName, statement.UseAlias);
                }
                else
                {
                    // The parameter is typed by the column's Type, as in the plain branch below.
                    string parameterName = $"@p_{predicate.ParameterName ?? predicate.Column.ColumnName}_{_parameterCounter++}";
                    builder.Append(parameterName);
                    command.Parameters.Add(CreateSqlParameter(parameterName, predicate.Column.Type,
                        predicate.Value));
                }
            }
            else
            {

                //Value
                builder.Append("JSON_VALUE(");
                this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                    predicate.Column.ColumnName, statement.UseAlias);
                // Without risk levels, the raw JSON text is compared with no type conversion.
                builder.Append($", '{EscapeStringLiteral(((DynFormJsonValueColumn)predicate.Column).Path)}')");

                // Add comparison
                builder.Append(' ');
                builder.Append(this.GetComparisonOperatorString(predicate.Comparison));

                // Add value
                builder.Append(' ');
                if (predicate.Value is Column valueColumn)
                {
                    this.BuildColumnWithOrWithoutAlias(builder, databaseObject, valueColumn.ColumnName, statement.UseAlias);
                }
                else
                {
                    string parameterName = $"@p_{predicate.ParameterName ?? predicate.Column.ColumnName}_{_parameterCounter++}";
                    builder.Append(parameterName);
                    command.Parameters.Add(CreateSqlParameter(parameterName, predicate.Column.Type,
                        predicate.Value));
                }
            }

            if (predicate.UseParenthesis)
            {
                builder.Append(')');
            }
        }


        /// <summary>
        /// Raw SQL on the left is compared to a column on the right, e.g. Sql GETDATE() gives
        /// GETDATE() &gt; [t].[DueOn]. The Sql text is appended as it is and adds no parameters.
        /// </summary>
        private void BuildPredicate(TStatement statement, StringBuilder builder, SqlColumnPredicate predicate)
        {

            DatabaseObject databaseObject = predicate.RightColumn.DatabaseObject ?? statement.DatabaseObject;

            //If it does have a relational operator, then add.
            if (predicate.Relation != RelationalOperator.None)
            {
                builder.Append(' ');
                builder.Append(predicate.Relation == RelationalOperator.And ? "AND" : "OR");
                builder.Append(' ');
            }

            if (predicate.UseParenthesis)
            {
                builder.Append('(');
            }


            builder.Append(predicate.Sql);

            // Add comparison
            builder.Append(' ');
            builder.Append(this.GetComparisonOperatorString(predicate.Comparison));

            builder.Append(' ');
            this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                  predicate.RightColumn.ColumnName, statement.UseAlias);

            if (predicate.UseParenthesis)
            {
                builder.Append(')');
            }
        }

        /// <summary>
        /// Mirror of the previous writer: the column is on the left and the Sql text is appended as
        /// it is on the right, with no parameters.
        /// </summary>
        private void BuildPredicate(TStatement statement, StringBuilder builder, SqlPredicate predicate)
        {

            DatabaseObject databaseObject = predicate.Column.DatabaseObject ?? statement.DatabaseObject;

            //If it does have a relational operator, then add.
            if (predicate.Relation != RelationalOperator.None)
            {
                builder.Append(' ');
                builder.Append(predicate.Relation == RelationalOperator.And ? "AND" : "OR");
                builder.Append(' ');
            }

            if (predicate.UseParenthesis)
            {
                builder.Append('(');
            }

            // Add column
            this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                  predicate.Column.ColumnName, statement.UseAlias);

            // Add comparison
            builder.Append(' ');
            builder.Append(this.GetComparisonOperatorString(predicate.Comparison));

            builder.Append(' ');
            builder.Append(predicate.Sql);

            if (predicate.UseParenthesis)
            {
                builder.Append(')');
            }
        }

        /// <summary>
        /// Raw SQL on the left is compared with one parameter, whose type comes from the
        /// predicate's DataType rather than from a column.
        /// </summary>
        private void BuildPredicate(DbCommand command, StringBuilder builder, SqlValuePredicate predicate)
        {

            //If it does have a relational operator, then add.
            if (predicate.Relation != RelationalOperator.None)
            {
                builder.Append(' ');
                builder.Append(predicate.Relation == RelationalOperator.And ? "AND" : "OR");
                builder.Append(' ');
            }

            if (predicate.UseParenthesis)
            {
                builder.Append('(');
            }

            // There is no column-name fallback here, so a null ParameterName gives a name such as
            // @p__3.
            string parameterName = $"@p_{predicate.ParameterName}_{_parameterCounter++}";

            builder.Append(predicate.Sql);

            // Add comparison
            builder.Append(' ');
            builder.Append(this.GetComparisonOperatorString(predicate.Comparison));

            builder.Append(' ');
            builder.Append(parameterName);

            if (predicate.UseParenthesis)
            {
                builder.Append(')');
            }

            // Adding the parameter after the text is written works because SqlClient matches
            // parameters by name, not by position.
            command.Parameters.Add(CreateSqlParameter(parameterName, predicate.DataType, predicate.Value));
        }

        /// <summary>
        /// Writes the SQL text as given and adds the parameters it names to the command.
        /// </summary>
        private void BuildPredicate(DbCommand command, StringBuilder builder, SqlTextPredicate predicate)
        {
            // Relation and parentheses are written as single strings here, but they produce the
            // same text as the other writers.
            if (predicate.Relation != RelationalOperator.None)
            {
                builder.Append(predicate.Relation == RelationalOperator.And ? " AND " : " OR ");
            }
            builder.Append(predicate.UseParenthesis ? $"({predicate.Sql})" : predicate.Sql);
            // Each key is used as the parameter name exactly as given, with no prefix or counter
            // suffix. The keys therefore have to match the names written in Sql, including the @,
            // and stay distinct from the generated @p_ names.
            foreach (var parameter in predicate.Parameters)
            {
                command.Parameters.Add(CreateSqlParameter(parameter.Key, parameter.Value.Type, parameter.Value.Value));
            }
        }

        /// <summary>
        /// Column-versus-value comparison in three forms: null tests, numeric or bit comparisons,
        /// and text comparisons that can ignore case.
        /// </summary>
        private void BuildPredicate(TStatement statement, DbCommand command, StringBuilder builder, ValuePredicate predicate)
        {

            DatabaseObject databaseObject = predicate.Column.DatabaseObject ?? statement.DatabaseObject;

            //If it does have a relational operator, then add.
            if (predicate.Relation != RelationalOperator.None)
            {
                builder.Append(' ');
                builder.Append(predicate.Relation == RelationalOperator.And ? "AND" : "OR");
                builder.Append(' ');
            }

            if (predicate.UseParenthesis)
            {
                builder.Append('(');
            }

            // A null Value writes no parameter. Equal gives IS NULL, and every other comparison,
            // even Greater, gives IS NOT NULL.
            if (predicate.Value == null)
            {
                this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                    predicate.Column.ColumnName, statement.UseAlias);

                builder.Append(' ');
                builder.Append(predicate.Comparison == ComparisonOperator.Equal ? "IS NULL" : "IS NOT NULL");

            }
            //For boolean data types we always need to ensure that the column is not null to avoid
            //exceptions when trying to convert NULL to boolean.
            else if (predicate.Column.Type == DataType.Double ||
                     predicate.Column.Type == DataType.Bit ||
                     predicate.Column.Type == DataType.Decimal ||
                     predicate.Column.Type == DataType.Single ||
                     predicate.Column.Type == DataType.Int32 ||
                     predicate.Column.Type == DataType.Int16||
                     predicate.Column.Type == DataType.Byte)
            {

                // Add column and value
                string parameterName = $"@p_{predicate.Column.ParameterName ?? predicate.Column.ColumnName}_{_parameterCounter++}";

                // For nullable columns NULL is read as 0, so with Equal and a value of 0, rows
                // whose column is NULL also match. The parameter name prefers the column's
                // ParameterName over ColumnName.
                if (predicate.Column.IsNullable)
                {
                    builder.Append("COALESCE(");
                    this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                            predicate.Column.ColumnName, statement.UseAlias);
                    builder.Append(", 0)");
                }
                else
                {
                    this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                            predicate.Column.ColumnName, statement.UseAlias);
                }

                // Add comparison
                builder.Append(' ');
                builder.Append(this.GetComparisonOperatorString(predicate.Comparison));

                // Add value
                builder.Append(' ');
                builder.Append(parameterName);
                command.Parameters.Add(CreateSqlParameter(parameterName, predicate.Column.Type, predicate.Value));
            }
            else
            {
                // Add column and value
                string parameterName = $"@p_{predicate.Column.ParameterName ?? predicate.Column.ColumnName}_{_parameterCounter++}";

                //colunm value should match case option (for strings only)

                //column
                if (!predicate.CaseSensitive)
                    builder.Append("UPPER(");
                // Types outside the numeric list, such as String and DateTime, take this branch.
                // When the predicate is not case sensitive, both sides are wrapped in UPPER:
                // Status = 'open' gives UPPER([Status]) = UPPER(@p_Status_0) and also matches
                // OPEN.
                this.BuildColumnWithOrWithoutAlias(builder, databaseObject,
                        predicate.Column.ColumnName, statement.UseAlias);
                if (!predicate.CaseSensitive)
                    builder.Append(')');

                // Add comparison
                builder.Append(' ');
                builder.Append(this.GetComparisonOperatorString(predicate.Comparison));

                //parameter
                builder.Append(' ');
                if (!predicate.CaseSensitive)
                    builder.Append("UPPER(");
                builder.Append(parameterName);
                if (!predicate.CaseSensitive)
                    builder.Append(')');
                command.Parameters.Add(CreateSqlParameter(parameterName, predicate.Column.Type, predicate.Value));
            }

            if (predicate.UseParenthesis)
            {
                builder.Append(')');
            }

        }

        /// <summary>
        /// Writes its own relation and optional parentheses, then each child in order. Children
        /// write their own AND/OR prefixes, so nothing is added between them. A child
        /// SearchCondition recurses through BuildPredicate, producing nested groups such as (A AND
        /// (B OR C)). An empty Predicates list with UseParenthesis writes ().
        /// </summary>
        protected virtual void BuildSearchCondition(TStatement statement, DbCommand command, StringBuilder builder, SearchCondition condition)
        {
            if (condition.Relation != RelationalOperator.None)
            {
                builder.Append(' ');
                builder.Append(condition.Relation == RelationalOperator.And ? "AND" : "OR");
                builder.Append(' ');
            }

            if (condition.UseParenthesis)
            {
                builder.Append('(');
            }

            //Recursive call
            foreach (Predicate predicate in condition.Predicates)
            {
                BuildPredicate(statement,command,builder, predicate);
            }

            if (condition.UseParenthesis)
            {
                builder.Append(')');
            }
        }

        /// <summary>
        /// Every parameter is an input typed through GetDbType, and a null value becomes
        /// DBNull.Value, which SqlClient uses for SQL NULL. A name that is null, empty or
        /// whitespace throws ArgumentException.
        /// </summary>
        protected virtual SqlParameter CreateSqlParameter(string parameterName, DataType dataType, object value)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                throw new ArgumentException($"'{nameof(parameterName)}' cannot be null or whitespace.", nameof(parameterName));
            }

            SqlParameter parameter = new SqlParameter()
            {
                ParameterName = parameterName,
                Direction = ParameterDirection.Input,
                SqlDbType = this.GetDbType(dataType),
                Value = value ?? DBNull.Value
            };

            // Only text and binary types get a Size, taken from the value's length: 'abc' gives 3.
            // A length of 0, from an empty value, a null or a value of another CLR type, leaves
            // Size unset so SqlClient infers it.
            if (SqlServerCmdBuilder<TStatement>.ParameterRequiresSize(dataType))
            {
                // Only Binary is measured in bytes; Blob is measured as a string, in line with its
                // NVarChar mapping.
                bool isBlob = dataType == DataType.Binary;
                int size = SqlServerCmdBuilder<TStatement>.GetParameterSize(value, isBlob);

                if (size > 0)
                {
                    parameter.Size = size;
                }
            }

            return parameter;
        }

        /// <summary>
        /// Maps the operator to its SQL token; any operator not listed yields an empty string.
        /// </summary>
        protected virtual string GetComparisonOperatorString(ComparisonOperator op)
        {
            string opString;

            switch (op)
            {
                case ComparisonOperator.Equal:
                    opString = "=";
                    break;
                case ComparisonOperator.Greater:
                    opString = ">";
                    break;
                case ComparisonOperator.GreaterOrEqual:
                    opString = ">=";
                    break;
                case ComparisonOperator.In:
                    opString = "IN";
                    break;
                case ComparisonOperator.Less:
                    opString = "<";
                    break;
                case ComparisonOperator.LessOrEqual:
                    opString = "<=";
                    break;
                case ComparisonOperator.Like:
                    opString = "LIKE";
                    break;
                case ComparisonOperator.NotEqual:
                    opString = "<>";
                    break;
                case ComparisonOperator.NotIn:
                    opString = "NOT IN";
                    break;
                case ComparisonOperator.NotLike:
                    opString = "NOT LIKE";
                    break;
                default:
                    opString = string.Empty;
                    break;
            }

            return opString;
        }
        /// <summary>
        /// Maps the application's data types to SqlDbType. Double maps to Float and Single to
        /// Float, so a value's precision follows these choices. Blob and any unlisted type map to
        /// NVarChar.
        /// </summary>
        protected virtual SqlDbType GetDbType(DataType dataType)
        {
            SqlDbType dbType;

            switch (dataType)
            {
                case DataType.Double:
                    dbType = SqlDbType.Float;
                    break;
                case DataType.Binary:
                    dbType = SqlDbType.VarBinary;
                    break;
                case DataType.Bit:
                    dbType = SqlDbType.Bit;
                    break;
                case DataType.AnsiChar:
                    dbType = SqlDbType.VarChar;
                    break;
                // DateTime parameters bind as SqlDbType.DateTime, while JSON dates are converted
                // to DATETIME2 in the predicate text.
                case DataType.DateTime:
                    dbType = SqlDbType.DateTime;
                    break;
                case DataType.Decimal:
                    dbType = SqlDbType.Decimal;
                    break;
                case DataType.Single:
                    dbType = SqlDbType.Float;
                    break;
                case DataType.Int32:
                    dbType = SqlDbType.Int;
                    break;
                case DataType.String:
                    dbType = SqlDbType.NVarChar;
                    break;
                case DataType.Blob:
                    dbType = SqlDbType.NVarChar;
                    break;
                case DataType.Int16:
                    dbType = SqlDbType.SmallInt;
                    break;
                case DataType.AnsiString:
                    dbType = SqlDbType.VarChar;
                    break;
                case DataType.Byte:
                    dbType = SqlDbType.TinyInt;
                    break;
                default:
                    dbType = SqlDbType.NVarChar;
                    break;
            }

            return dbType;
        }

        /// <summary>
        /// Returns the length of a byte array when isBlob and of a string otherwise. A null value,
        /// or one of another type (where the cast throws and is caught), returns 0, which
        /// CreateSqlParameter treats as having no size.
        /// </summary>
        private static int GetParameterSize(object value, bool isBlob)
        {
            if (value != null)
            {
                try
                {
                    if (isBlob)
                    {
                        return ((byte[])value).Length;
                    }
                    else
                    {
                        return ((string)value).Length;
                    }
                }
                catch (InvalidCastException)
                {
                    // If the value cannot be convertered to
                    // a string, we can ignore it and return
                    // the default value of 0.
                }
            }

            return 0;
        }

        /// <summary>
        /// Doubles single quotes so the text can sit inside a T-SQL string literal: O'Neil becomes
        /// O''Neil. A null input returns null.
        /// </summary>
        private static string EscapeStringLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// The variable-length types whose parameters carry a Size.
        /// </summary>
        private static bool ParameterRequiresSize(DataType dataType)
        {
            return dataType == DataType.Binary ||
                dataType == DataType.AnsiString ||
                dataType == DataType.String ||
                dataType == DataType.Blob ||
                dataType == DataType.AnsiChar;
        }
    }
}
