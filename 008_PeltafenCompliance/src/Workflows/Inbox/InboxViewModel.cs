using Peltafen.Compliance.Organizations;

namespace Peltafen.Compliance.Workflows.Inbox
{
    public class InboxViewModel
    {
        /// <summary>
        /// The organization units listed for the inbox view.
        /// </summary>
        public UserOUnit[] OrganizationUnits { get; set; }
    }
}
