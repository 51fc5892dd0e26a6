using Abp.Domain.Services;

namespace Peltafen.Compliance
{
    /// <summary>
    /// Derive the program's domain services from this class; each names its own localization
    /// source in its constructor.
    /// </summary>
    public abstract class ComplianceDomainServiceBase : DomainService
    {
        protected ComplianceDomainServiceBase()
        {
            LocalizationSourceName = "Compliance";
        }
    }
}
