namespace Peltafen.Compliance.Url
{
    /// <summary>
    /// Root addresses of the program, with the tenancy name put in place of {TENANCY_NAME}.
    /// </summary>
    public interface IWebUrlService
    {
        string GetServerRootAddress(string tenancyName = null);
    }
}
