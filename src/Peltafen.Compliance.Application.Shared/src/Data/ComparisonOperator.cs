/*
 * Lists comparison operators, written as names in JSON through JsonStringEnumConverter, with
 * aliases for some of them.
 */
namespace Peltafen.Compliance.Data
{
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum ComparisonOperator
    {
        Equal = 0,

        GreaterThan = 1,

        GreaterThanOrEqual = 2,

        In = 3,

        LessThan = 4,

        LessThanOrEqual = 5,

        Like = 6,

        NotEqual = 7,

        NotIn = 8,
        
        NotLike = 9,

        // Other names the callers use for the same operators.
        EQ = Equal,

        /// <summary>
        /// Each alias has the value of the member it names, so comparisons and switches cannot tell
        /// an alias from its target, and which name ToString or serialization gives for a shared
        /// value is not fixed.
        /// </summary>
        EqualTo = Equal,

        Greater = GreaterThan,

        GreaterOrEqual = GreaterThanOrEqual,

        Less = LessThan,

        LessOrEqual = LessThanOrEqual,

        EQUALS = Equal,

        EqualsTo = Equal,

        /// <summary>
        /// equal and EQUAL differ from Equal only by case; C# names are case-sensitive, so all
        /// three are separate members with one value.
        /// </summary>
        equal = Equal,

        EQUAL = Equal,

        Eq = Equal,

        Equals = Equal,

        GreaterThanEqual = GreaterThanOrEqual,

        GreaterThanEquals = GreaterThanOrEqual,

        LessThanEqual = LessThanOrEqual,

        LessThanEquals = LessThanOrEqual,

        // A comparison of its own (no operator above means it).
        IsNotNull = 100
    }
}
