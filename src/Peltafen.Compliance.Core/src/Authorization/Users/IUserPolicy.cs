using System.Threading.Tasks;

namespace Peltafen.Compliance.Authorization.Users
{
    /// <summary>
    /// The limits a tenant's users are held to.
    /// </summary>
    public interface IUserPolicy
    {
        /// <summary>
        /// Throws a UserFriendlyException when the tenant already has as many users as its
        /// "App.MaxUserCount" feature allows.
        /// </summary>
        Task CheckMaxUserCountAsync(int tenantId);
    }
}
