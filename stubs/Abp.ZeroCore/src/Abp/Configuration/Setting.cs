// Stand-in for the Abp.ZeroCore package (not served here): a stored setting value of the application, a tenant or a user.
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Configuration
{
    public class Setting : AuditedEntity<long>, IMayHaveTenant
    {
        public virtual int? TenantId { get; set; }

        public virtual long? UserId { get; set; }

        public virtual string Name { get; set; }

        public virtual string Value { get; set; }

        public Setting()
        {
        }

        public Setting(int? tenantId, long? userId, string name, string value)
        {
            TenantId = tenantId;
            UserId = userId;
            Name = name;
            Value = value;
        }
    }
}
