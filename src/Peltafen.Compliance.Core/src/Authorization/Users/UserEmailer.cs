using System;
using System.Net;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Extensions;
using Abp.Localization;
using Abp.Net.Mail;

namespace Peltafen.Compliance.Authorization.Users
{
    /// <summary>
    /// Sends the users' mails through ABP's mail sender (the SMTP server of the "Abp.Net.Mail.*"
    /// settings). Texts come from the "Compliance" localization source.
    /// </summary>
    public class UserEmailer : IUserEmailer, ITransientDependency
    {
        private readonly IEmailSender _emailSender;
        private readonly ISettingManager _settingManager;
        private readonly ILocalizationManager _localizationManager;

        public UserEmailer(IEmailSender emailSender, ISettingManager settingManager, ILocalizationManager localizationManager)
        {
            _emailSender = emailSender;
            _settingManager = settingManager;
            _localizationManager = localizationManager;
        }

        /// <summary>
        /// The link's {userId} and {confirmationCode} are filled with the user's values.
        /// </summary>
        public async Task SendEmailActivationLinkAsync(User user, string link, string plainPassword = null)
        {
            // The activation mail needs the confirmation code, so it throws before any body is
            // built.
            if (user.EmailConfirmationCode.IsNullOrEmpty())
            {
                throw new ArgumentException("EmailConfirmationCode should be set in order to send email activation link.");
            }

            // Every inserted value is HTML-encoded because the body is sent as HTML.
            var body = $"<h3>{Encode(L("EmailActivation_Title"))}</h3>" +
                       $"<p>{Encode(L("EmailActivation_SubTitle"))}</p>" +
                       $"<p>{Encode(user.Name)} {Encode(user.Surname)} ({Encode(user.UserName)})</p>";

            if (!link.IsNullOrEmpty())
            {
                // The confirmation code is URI-escaped so characters such as + or & survive as a
                // query value. The whole link is then HTML-encoded for the attribute and the text.
                var activationLink = link
                    .Replace("{userId}", user.Id.ToString())
                    .Replace("{confirmationCode}", Uri.EscapeDataString(user.EmailConfirmationCode));

                body += $"<p><a href=\"{Encode(activationLink)}\">{Encode(activationLink)}</a></p>";
            }

            // The password line appears only when a plain password is passed.
            if (!plainPassword.IsNullOrEmpty())
            {
                body += $"<p>{Encode(L("Password"))}: {Encode(plainPassword)}</p>";
            }

            await _emailSender.SendAsync(user.EmailAddress, L("EmailActivation_Subject"), body, isBodyHtml: true);
        }

        /// <summary>
        /// Goes to the program's own mailbox (the default sender address).
        /// </summary>
        public async Task SendReportRequestedEmail(string tenancyName)
        {
            // The recipient is the DefaultFromAddress setting, so sender and recipient are the
            // same address.
            var to = await _settingManager.GetSettingValueAsync(EmailSettingNames.DefaultFromAddress);
            var body = $"<p>{Encode(L("ReportRequested_Body"))}: {Encode(tenancyName)}</p>";

            await _emailSender.SendAsync(to, L("ReportRequested_Subject"), body, isBodyHtml: true);
        }

        public async Task SendReportReadyEmail(User user, string reportName)
        {
            var body = $"<p>{Encode(L("ReportReady_Body"))}: {Encode(reportName)}</p>";

            await _emailSender.SendAsync(user.EmailAddress, L("ReportReady_Subject"), body, isBodyHtml: true);
        }

        private string L(string name) => _localizationManager.GetString(ComplianceConsts.LocalizationSourceName, name);

        /// <summary>
        /// A null value becomes empty text, so a missing name or surname leaves a blank rather than
        /// throwing.
        /// </summary>
        private static string Encode(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
    }
}
