namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Names of the Sos permissions that the code names through constants (SosAuthorizationProvider
    /// defines them).
    /// </summary>
    public static class SosPermissions
    {
        public const string TenantAlertsStartAlertAutomatically = "Sos.Tenant.Alerts.StartAlertAutomatically";
    }
}
