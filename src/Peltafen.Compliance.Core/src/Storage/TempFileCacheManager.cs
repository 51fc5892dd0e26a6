using System;
using Abp.Dependency;
using Abp.Runtime.Caching;

namespace Peltafen.Compliance.Storage
{
    /// <summary>
    /// Holds the files in ABP's cache "TempFileCacheName"; each entry lives one minute after its
    /// last read or write.
    /// </summary>
    public class TempFileCacheManager : ITempFileCacheManager, ITransientDependency
    {
        public const string TempFileCacheName = "TempFileCacheName";

        private readonly ICacheManager _cacheManager;

        public TempFileCacheManager(ICacheManager cacheManager)
        {
            _cacheManager = cacheManager;
        }

        public void SetFile(string token, byte[] content)
        {
            _cacheManager.GetCache(TempFileCacheName).Set(token, content, slidingExpireTime: TimeSpan.FromMinutes(1));
        }

        public byte[] GetFile(string token)
        {
            return _cacheManager.GetCache(TempFileCacheName).GetOrDefault(token) as byte[];
        }
    }
}
