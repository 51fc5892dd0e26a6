// The segment model of SosSegmentedInfoService.TransferSegment, .TestSegment and .StoredProcSegment: an operand of a segment condition (a column, a data set info, a constant, a stored procedure parameter, a function's result).
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule.Segmentation
{
    /// <summary>
    /// An operand of a segment condition: a column or data set info (by name), a constant (its
    /// Value), or a typed stored procedure parameter (name starting with '@', its AssignedValue).
    /// </summary>
    public class DatabaseObject : Peltafen.Compliance.Data.Query.DatabaseObject
    {
        protected DatabaseObject(DbObjType type)
        {
            Type = type;
        }

        /// <summary>
        /// A column or an info of the data set, by name.
        /// </summary>
        public DatabaseObject(DbObjType type, string name, string description = null)
            : this(type)
        {
            Name = name;
            Description = description;
        }

        /// <summary>
        /// A constant.
        /// </summary>
        public DatabaseObject(DbObjType type, object value)
            : this(type)
        {
            Value = value;
        }

        /// <summary>
        /// A typed column, or a stored procedure parameter when the name starts with '@'.
        /// </summary>
        public DatabaseObject(string name, DataType dataType, int size = 0)
            : this(name != null && name.StartsWith("@") ? DbObjType.Parameter : DbObjType.Column)
        {
            Name = name;
            DataType = dataType;
            Size = size;
        }

        public DbObjType Type { get; }

        public string Description { get; set; }

        /// <summary>
        /// The column (or info) name this operand reads.
        /// </summary>
        public string ColumnName => Name;

        /// <summary>
        /// The constant's value.
        /// </summary>
        public object Value { get; set; }

        public DataType DataType { get; }

        public int Size { get; }

        /// <summary>
        /// The value a stored procedure parameter is sent with.
        /// </summary>
        public object AssignedValue { get; set; }
    }

    /// <summary>
    /// An operand read from a function's result: the column of that name in the rows a stored
    /// procedure returns.
    /// </summary>
    public class FunctionCall : DatabaseObject
    {
        public FunctionCall(string functionName, DataType dataType)
            : base(DbObjType.Function)
        {
            Name = functionName;
        }
    }
}
