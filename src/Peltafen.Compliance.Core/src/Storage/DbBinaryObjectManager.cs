/*
 * Implements IBinaryObjectManager on ABP's generic repository, so each call maps to one repository
 * call on the AppBinaryObjects table. Reads, inserts and deletes run inside whatever unit of work
 * the caller has open.
 */
using System;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;

namespace Peltafen.Compliance.Storage
{
    /// <summary>
    /// Keeps binary objects in the database table AppBinaryObjects.
    /// </summary>
    public class DbBinaryObjectManager : IBinaryObjectManager, ITransientDependency
    {
        private readonly IRepository<BinaryObject, Guid> _binaryObjectRepository;

        public DbBinaryObjectManager(IRepository<BinaryObject, Guid> binaryObjectRepository)
        {
            _binaryObjectRepository = binaryObjectRepository;
        }

        public Task<BinaryObject> GetOrNullAsync(Guid id)
        {
            // Returns null when no row has the id, where the repository's GetAsync would throw
            // instead.
            return _binaryObjectRepository.FirstOrDefaultAsync(id);
        }

        public Task SaveAsync(BinaryObject file)
        {
            // Only inserts. An object whose Id already exists is not updated.
            return _binaryObjectRepository.InsertAsync(file);
        }

        public Task DeleteAsync(Guid id)
        {
            return _binaryObjectRepository.DeleteAsync(id);
        }
    }
}
