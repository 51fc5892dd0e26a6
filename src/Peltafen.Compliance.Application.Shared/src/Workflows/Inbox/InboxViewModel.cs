/*
 * Holds the organization units the inbox view lists, the ShowType codes that
 * GetInboxInput.ShowType takes, and summary counts for the inbox categories.
 */
using Peltafen.Compliance.Organizations;

namespace Peltafen.Compliance.Workflows.Inbox
{
    public class InboxViewModel
    {
        /// <summary>
        /// The organization units listed for the inbox view.
        /// </summary>
        public UserOUnit[] OrganizationUnits { get; set; }

        /// <summary>
        /// Codes run 0 to 4, and ShowType_All is 0, so an unset ShowType lists all rows.
        /// </summary>
        public const int ShowType_All = 0;
        public const int ShowType_Overdues = 1;
        public const int ShowType_Urgents = 2;
        public const int ShowType_Opens = 3;
        public const int ShowType_MyOpens = 4;

        public int SummaryOverduesCount { get; set; }
        public int SummaryUrgentsCount { get; set; }
        public int SummaryAllsCount { get; set; }
        public int SummaryMyOpensCount { get; set; }
    }
}
