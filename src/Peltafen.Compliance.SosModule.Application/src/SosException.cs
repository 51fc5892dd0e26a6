using Abp.UI;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// An error of the Sos module whose message is shown to the user as it is.
    /// </summary>
    public class SosException : UserFriendlyException
    {
        public SosException(string message)
            : base(message)
        {
        }
    }
}
