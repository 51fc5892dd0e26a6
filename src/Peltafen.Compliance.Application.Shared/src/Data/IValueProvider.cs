/*
 * Contract for a named source of values. It lists options as NameValue pairs and fetches a single
 * value by name, both taking an optional tenant id.
 */
using Abp;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Data
{
    public interface IValueProvider
    {
        string ProviderName { get; }
        string ProviderDisplayName { get; }
        Task<NameValue[]> GetOptionsAsync(
            int? tenantId
            );
        Task<object> GetValueAsync(
            int? tenantId, 
            string name
            );
    }
}
