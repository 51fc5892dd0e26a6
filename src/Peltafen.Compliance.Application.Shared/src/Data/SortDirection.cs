/*
 * Ascending is 0, so an unset SortDirection means ascending.
 */
namespace Peltafen.Compliance.Data
{
    public enum SortDirection
    {
        Ascending,
        Descending
    }
}
