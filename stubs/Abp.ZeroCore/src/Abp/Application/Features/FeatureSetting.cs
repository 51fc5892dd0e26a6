// Stand-in for the Abp.ZeroCore package (not served here): a stored feature value (base of the edition and tenant settings).
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Application.Features
{
    public abstract class FeatureSetting : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual string Name { get; set; }

        public virtual string Value { get; set; }

        protected FeatureSetting()
        {
        }

        protected FeatureSetting(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
