/*
 * Contract for clearing the cached external login options.
 */
namespace Peltafen.Compliance.Configuration
{
    public interface IExternalLoginOptionsCacheManager
    {
        void ClearCache();
    }
}
