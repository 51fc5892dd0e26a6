// The members of the Data.Query / Data.Rules / InfoServices model that the Sgr rule segment of
// SosSegmentedInfoService.PspAndSgrOperacion (BuildForRule_SgrOperacionAsync) names and the model does not hold.
using System;
using System.Linq;
using Peltafen.Compliance.Data.Query;

namespace Peltafen.Compliance.Data.InfoServices
{
    /// <summary>A table of a data set's segment.</summary>
    public class DataSetTable
    {
        public DataSetTable(DatabaseObject dbTable)
        {
            DbTable = dbTable;
        }

        public DatabaseObject DbTable { get; }
    }

    /// <summary>A table that a data set's segment joins to its main table.</summary>
    public class DataSetLink
    {
        public DataSetLink(DataSetTable dataSetTable)
        {
            DataSetTable = dataSetTable;
        }

        public DataSetTable DataSetTable { get; }
    }

    /// <summary>
    /// The tables a data set's segment may join, by name: "Schema.Table", a third part being the
    /// alias (e.g. "Commons.Descriptive.TipoPagoCodId", so a table joined twice gets two aliases).
    /// </summary>
    public class DataSetLinks
    {
        public DataSetLink this[string tableName]
        {
            get
            {
                var parts = (tableName ?? string.Empty).Split('.');
                if (parts.Length < 2 || parts.Length > 3 || parts.Any(string.IsNullOrWhiteSpace))
                    throw new ArgumentException($"'{tableName}' names no table (Schema.Table[.Alias]).", nameof(tableName));
                return new DataSetLink(new DataSetTable(new DatabaseObject(parts[0], parts[1], parts.Length == 3 ? parts[2] : null)));
            }
        }
    }

    public static class DataSetLinkExtensions
    {
        extension(DataSet dataSet)
        {
            /// <summary>The tables the data set's operation segment joins, by name.</summary>
            public DataSetLinks OperationDataLinks => new DataSetLinks();
        }
    }
}

namespace Peltafen.Compliance.Data
{
    public static class RepositoryDbTableExtensions
    {
        extension(Repository repository)
        {
            /// <summary>The repository's table or view, under the repository's alias.</summary>
            public DatabaseObject DbTable => new DatabaseObject(repository);
        }
    }
}

namespace Peltafen.Compliance.Data.Query
{
    public static class RelationPredicateExtensions
    {
        extension(Relation relation)
        {
            /// <summary>Adds a join predicate and gives the relation back, so adds can be chained.</summary>
            public Relation Add(Predicate predicate)
            {
                relation.Predicates.Add(predicate);
                return relation;
            }
        }
    }
}

namespace Peltafen.Compliance.Data.Rules
{
    public static class RulePredicateTreeExtensions
    {
        extension(Rule rule)
        {
            /// <summary>The unit (data set) whose main table the rule's segment selects from.</summary>
            public string MainEntityUnitName => rule.DataSetName;

            /// <summary>The rule's predicate groups.</summary>
            public RulePredicateGroupCollection Groups => rule.PrediateGroups;

            /// <summary>The predicate the rule's conditions start at: the one with the lowest index.</summary>
            public RulePredicate RootPredicate => rule.Predicates.OrderBy(p => p.Index).FirstOrDefault();
        }
    }
}

namespace Peltafen.Compliance.Data.Tenancy
{
    /// <summary>
    /// The conditions that limit a statement to the rows a tenant may read. Set hands the scheme
    /// to the caller, who names each column and the value it must have; they are ANDed after the
    /// statement's WHERE conditions, each value as a parameter.
    /// </summary>
    public class AuthorizationScheme
    {
        private readonly SelectStatement _statement;
        private readonly SearchCondition _condition = new SearchCondition();

        private AuthorizationScheme(SelectStatement statement)
        {
            _statement = statement;
        }

        /// <summary>Sets the scheme the caller writes for the tenant on the statement.</summary>
        public static void Set(SelectStatement statement, int? tenantId, Action<AuthorizationScheme> scheme)
        {
            var authorization = new AuthorizationScheme(statement);
            scheme(authorization);
            if (authorization._condition.Predicates.Count > 0)
            {
                authorization._condition.Relation = statement.WhereConditions.Count == 0 ? RelationalOperator.None : RelationalOperator.And;
                statement.WhereConditions.Add(authorization._condition);
            }
        }

        public AuthorizationColumn Column(string columnName) => new AuthorizationColumn(this, columnName);

        /// <summary>A column of the statement's main table that the scheme limits.</summary>
        public class AuthorizationColumn
        {
            private readonly AuthorizationScheme _scheme;
            private readonly string _columnName;

            internal AuthorizationColumn(AuthorizationScheme scheme, string columnName)
            {
                _scheme = scheme;
                _columnName = columnName;
            }

            public void IsEqualTo(int? value)
            {
                var predicates = _scheme._condition.Predicates;
                predicates.Add(new ValuePredicate(predicates.Count == 0 ? RelationalOperator.None : RelationalOperator.And,
                    new PredicateColumn(_columnName, DataType.Integer, _scheme._statement.DatabaseObject, "Authorization_" + _columnName),
                    ComparisonOperator.Equal, value));
            }
        }
    }
}
