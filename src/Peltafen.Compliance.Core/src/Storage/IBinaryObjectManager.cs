/*
 * Contract for storing binary objects: fetch by id or null, save and delete.
 */
using System;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Storage
{
    public interface IBinaryObjectManager
    {
        Task<BinaryObject> GetOrNullAsync(Guid id);

        Task SaveAsync(BinaryObject file);

        Task DeleteAsync(Guid id);
    }
}
