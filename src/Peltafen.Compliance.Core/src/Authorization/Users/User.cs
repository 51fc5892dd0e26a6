using Abp.Authorization.Users;

namespace Peltafen.Compliance.Authorization.Users
{
    /// <summary>
    /// A user of the host or of a tenant.
    /// </summary>
    public class User : AbpUser<User>
    {
        /// <summary>
        /// A user created for a supplier's contact (due diligence), outside the tenant's staff.
        /// </summary>
        public virtual bool IsExternalUser { get; set; }

        /// <summary>
        /// Disabled in every tenant: such a user is left out of the users a workflow offers.
        /// </summary>
        public virtual bool IsGloballyDisabled { get; set; }
    }
}
