using System;
using Abp.Application.Features;
using Abp.Authorization;

namespace Peltafen.Compliance.Authorization
{
    /// <summary>
    /// Guards a web service of the public API: the caller must be signed in (its access token is
    /// the key) and its tenant must have the feature named by the given
    /// <see cref="Features.Ldi"/> value enabled.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiKeyAuthorizedAttribute : RequiresFeatureAttribute, IAbpAuthorizeAttribute
    {
        public ApiKeyAuthorizedAttribute(long feature)
            : base(FeatureName(feature))
        {
        }

        public string[] Permissions { get; set; } = Array.Empty<string>();

        public bool RequireAllPermissions { get; set; }

        private static string FeatureName(long feature) => (Compliance.Features.Ldi) feature switch
        {
            Compliance.Features.Ldi.WsServices => LdiModule.Consts.Features.SaaSApi,
            _ => throw new ArgumentOutOfRangeException(nameof(feature))
        };
    }
}
