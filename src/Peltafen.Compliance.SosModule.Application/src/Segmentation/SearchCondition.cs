// The segment model of SosSegmentedInfoService.TransferSegment, .TestSegment and .StoredProcSegment: a segment condition, a node of the condition tree.
using System.Collections.Generic;

namespace Peltafen.Compliance.SosModule.Segmentation
{
    /// <summary>
    /// The operator of a segment condition.
    /// </summary>
    public enum ConditionOperator
    {
        Equals,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Like,
        In,
        Between,
        Not,
        And,
        Or
    }

    /// <summary>
    /// How a stored procedure's result is aggregated: Total returns its rows as they are.
    /// </summary>
    public enum AggregateClass
    {
        Total
    }

    /// <summary>
    /// A node of a segment condition. Value0, Value1 and Value2 hold the operator's first, second
    /// and third operands (x = a: [x], [a]; x IN (a, b): [x], [a, b]; a BETWEEN b AND c: [a], [b],
    /// [c]); And, Or and Not hold their conditions in Value0. A condition is itself an operand, so
    /// it can stand in another condition's operand lists.
    /// </summary>
    public class SearchCondition : DatabaseObject
    {
        /// <summary>
        /// Leaf: a comparison of operands; Expression: And, Or or Not over conditions.
        /// </summary>
        public enum Operator_Type
        {
            Leaf,
            Expression
        }

        public SearchCondition()
            : base(DbObjType.Condition)
        {
        }

        /// <summary>
        /// The operands go to Value0, Value1 and Value2 in their order.
        /// </summary>
        public SearchCondition(ConditionOperator @operator, params DatabaseObject[] operands)
            : this()
        {
            Operator = @operator;
            for (int i = 0; i < operands.Length; i++)
            {
                (i == 0 ? Value0 : i == 1 ? Value1 : Value2).Add(operands[i]);
            }
        }

        public SearchCondition(DatabaseObject left, ConditionOperator @operator, DatabaseObject right)
            : this(@operator, left, right)
        {
        }

        public ConditionOperator Operator { get; set; }

        public List<DatabaseObject> Value0 { get; } = new List<DatabaseObject>();

        public List<DatabaseObject> Value1 { get; } = new List<DatabaseObject>();

        public List<DatabaseObject> Value2 { get; } = new List<DatabaseObject>();

        /// <summary>
        /// Set by a walk over the tree while it visits this node.
        /// </summary>
        public bool IsEvaluated { get; set; }

        public Operator_Type OperatorType =>
            Operator == ConditionOperator.And || Operator == ConditionOperator.Or || Operator == ConditionOperator.Not
                ? Operator_Type.Expression
                : Operator_Type.Leaf;

        /// <summary>
        /// An expression's first condition.
        /// </summary>
        public SearchCondition LeftCondition => Value0.Count > 0 ? Value0[0] as SearchCondition : null;

        /// <summary>
        /// A leaf's first operand.
        /// </summary>
        public DatabaseObject LeftDatabaseObject => Value0.Count > 0 ? Value0[0] : null;

        /// <summary>
        /// A leaf's second operand.
        /// </summary>
        public DatabaseObject RightDatabaseObject => Value1.Count > 0 ? Value1[0] : null;

        /// <summary>
        /// The first operand (the column or function a filter reads).
        /// </summary>
        public DatabaseObject LeftOperand
        {
            get { return LeftDatabaseObject; }
            set
            {
                Value0.Clear();
                Value0.Add(value);
            }
        }

        /// <summary>
        /// The value a filter compares with, held as a constant second operand.
        /// </summary>
        public object RightOperand
        {
            get { return RightDatabaseObject?.Value; }
            set
            {
                Value1.Clear();
                Value1.Add(new DatabaseObject(DbObjType.Constant, value));
            }
        }
    }
}
