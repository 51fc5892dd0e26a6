/*
 * Per-tenant retention settings for API and on-line searches, kept as strings.
 */
namespace Peltafen.Compliance.LdiModule.Settings
{
    public class LdiTenantSettingsEditDto
    {
        public string ApiSearchesRetention { get; set; }

        public string OnLineSearchesRetention { get; set; }
    }
}
