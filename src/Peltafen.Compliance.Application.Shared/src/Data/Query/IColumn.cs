/*
 * Minimal column contract: only a settable Name.
 */
namespace Peltafen.Compliance.Data.Query
{
    public interface IColumn
    {
        string Name { get; set; }
    }
}
