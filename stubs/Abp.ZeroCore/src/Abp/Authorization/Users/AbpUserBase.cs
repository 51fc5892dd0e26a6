// Stand-in for the Abp.ZeroCore package (not served here): the base user entity.
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Authorization.Users
{
    /// <summary>
    /// A user of the host (TenantId null) or of a tenant, with what log-in and permission checks read.
    /// </summary>
    public abstract class AbpUserBase : FullAuditedEntity<long>, IMayHaveTenant, IPassivable
    {
        public const string AdminUserName = "admin";

        public virtual int? TenantId { get; set; }

        public virtual string UserName { get; set; }

        public virtual string NormalizedUserName { get; set; }

        public virtual string Name { get; set; }

        public virtual string Surname { get; set; }

        public virtual string EmailAddress { get; set; }

        public virtual string NormalizedEmailAddress { get; set; }

        public virtual bool IsEmailConfirmed { get; set; }

        public virtual string EmailConfirmationCode { get; set; }

        /// <summary>Hashed password.</summary>
        public virtual string Password { get; set; }

        public virtual bool IsActive { get; set; }

        public virtual bool IsLockoutEnabled { get; set; }

        public virtual int AccessFailedCount { get; set; }

        public virtual System.DateTime? LockoutEndDateUtc { get; set; }

        public virtual bool ShouldChangePasswordOnNextLogin { get; set; }

        /// <summary>
        /// Abp's constructor also sets a new security stamp; this stub has no security stamp.
        /// </summary>
        protected AbpUserBase()
        {
            IsActive = true;
            IsLockoutEnabled = true;
        }

        public virtual string FullName
        {
            get { return Name + " " + Surname; }
        }

        public virtual void SetNormalizedNames()
        {
            NormalizedUserName = UserName?.ToUpperInvariant();
            NormalizedEmailAddress = EmailAddress?.ToUpperInvariant();
        }

        public virtual void SetNewEmailConfirmationCode()
        {
            // Keeps only the first 16 of the Guid's 32 hex digits; Abp's AbpUserBase keeps all 32.
            EmailConfirmationCode = System.Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        public virtual void Unlock()
        {
            AccessFailedCount = 0;
            LockoutEndDateUtc = null;
        }

        public virtual UserIdentifier ToUserIdentifier()
        {
            return new UserIdentifier(TenantId, Id);
        }
    }
}
