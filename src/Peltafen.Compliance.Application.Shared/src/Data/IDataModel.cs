/*
 * Contract for a record whose values are read and written by column name, with HasColumn to test a
 * name.
 */
namespace Peltafen.Compliance.Data
{
    public interface IDataModel
    {
        bool HasColumn(string columnName);
        object this[string columnName] { get; set; }
    }
}
