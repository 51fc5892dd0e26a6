namespace Peltafen.Compliance.Url
{
    /// <summary>
    /// Builds the links that the program mails to users.
    /// </summary>
    public interface IAppUrlService
    {
        /// <summary>
        /// The e-mail activation link with {userId} and {confirmationCode} left for the mailer.
        /// </summary>
        string CreateEmailActivationUrlFormat(int? tenantId);

        string CreateEmailActivationUrlFormat(string tenancyName);
    }
}
