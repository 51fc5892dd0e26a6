using Abp.Runtime.Validation;

namespace Peltafen.Compliance.SettingsModels
{
    /// <summary>
    /// Address and credentials of an outside service, as kept in the application settings.
    /// </summary>
    public class ExternalServiceEndpoint : IShouldNormalize
    {
        public string BaseUri { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ApiKey { get; set; }
        public bool KeepAliveTcpConnection { get; set; }

        public virtual void Normalize()
        {
            BaseUri = BaseUri?.Trim();
            UserName = UserName?.Trim();
        }
    }
}
