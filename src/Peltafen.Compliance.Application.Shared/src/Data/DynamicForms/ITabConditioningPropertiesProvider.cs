/*
 * Asynchronously returns an array of DynFormPropertyInfo for a given entity name.
 */
using System.Threading.Tasks;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public interface ITabConditioningPropertiesProvider
    {
        Task<DynFormPropertyInfo[]> GetPropertiesAsync(
            string entityName);
    }
}
