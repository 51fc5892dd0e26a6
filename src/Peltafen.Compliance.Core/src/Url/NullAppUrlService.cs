namespace Peltafen.Compliance.Url
{
    /// <summary>
    /// The URL service a class starts with until the container injects the real one: it builds
    /// no link.
    /// </summary>
    public class NullAppUrlService : IAppUrlService
    {
        public static IAppUrlService Instance { get; } = new NullAppUrlService();

        private NullAppUrlService()
        {
        }

        public string CreateEmailActivationUrlFormat(int? tenantId)
        {
            return null;
        }

        public string CreateEmailActivationUrlFormat(string tenancyName)
        {
            return null;
        }
    }
}
