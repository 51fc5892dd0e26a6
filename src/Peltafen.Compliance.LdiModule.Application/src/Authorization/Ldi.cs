namespace Peltafen.Compliance.Features
{
    /// <summary>
    /// The Ldi features an API key authorizes (<see cref="Authorization.ApiKeyAuthorizedAttribute"/>).
    /// </summary>
    public enum Ldi : long
    {
        /// <summary>
        /// The public API web services ("Ldi.SaaSApi").
        /// </summary>
        WsServices = 1
    }
}
