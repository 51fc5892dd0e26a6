using System.Threading.Tasks;

namespace Peltafen.Compliance.Authorization.Users
{
    /// <summary>
    /// Mails sent to users.
    /// </summary>
    public interface IUserEmailer
    {
        /// <summary>
        /// Sends the link that confirms the user's email address (user.EmailConfirmationCode).
        /// </summary>
        /// <param name="link">The activation link format of the client app.</param>
        /// <param name="plainPassword">The user's password, told in the mail when given.</param>
        Task SendEmailActivationLinkAsync(User user, string link, string plainPassword = null);

        /// <summary>
        /// Tells that the tenant requested a Cho report.
        /// </summary>
        Task SendReportRequestedEmail(string tenancyName);

        /// <summary>
        /// Tells the user that the Cho report he requested is ready.
        /// </summary>
        Task SendReportReadyEmail(User user, string reportName);
    }
}
