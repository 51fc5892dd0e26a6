namespace Peltafen.Compliance.Storage
{
    /// <summary>
    /// Keeps a produced file (export, report) for a short time under its FileDto token, until the
    /// client downloads it.
    /// </summary>
    public interface ITempFileCacheManager
    {
        void SetFile(string token, byte[] content);

        byte[] GetFile(string token);
    }
}
