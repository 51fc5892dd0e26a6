/*
 * A set column for an auto-numbered key; the parameterless form uses column "Id" typed BigInt.
 */
namespace Peltafen.Compliance.Data.Query
{
    public class AutonumericColumn : SetColumn
    {
        public AutonumericColumn()
            : base(
                "Id", DataType.BigInt)
        {
        }

        public AutonumericColumn(string columnName, DataType type) : base(columnName, type)
        {
        }
    }
}
