using Abp.Application.Editions;

namespace Peltafen.Compliance.Editions
{
    /// <summary>
    /// An edition that tenants subscribe to.
    /// </summary>
    public class SubscribableEdition : Edition
    {
    }
}
