// Stand-in for the Abp.ZeroCore package (not served here): an edition (a named set of feature values given to tenants).
using Abp.Domain.Entities.Auditing;

namespace Abp.Application.Editions
{
    public class Edition : FullAuditedEntity
    {
        public virtual string DisplayName { get; set; }
    }
}
