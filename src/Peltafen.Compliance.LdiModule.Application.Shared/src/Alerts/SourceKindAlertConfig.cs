/*
 * Settings of one alert rule: which source kind codes it covers and how they are matched, its
 * workflow id, skip option and days until expiration.
 */
namespace Peltafen.Compliance.LdiModule.Alerts
{
    public class SourceKindAlertConfig
    {
        public string Name { get; set; }

        public string WorkflowId { get; set; }

        public MatchKind SourceKindCodeMatching { get; set; }

        public string[] SourceKindCodes { get; set; }

        public bool SystemPositiveOnly { get; set; }

        public SkipOptionKind SkipOption { get; set; }

        public int DaysToExpiration { get; set; }

        public bool IsEnabled { get; set; }
    }
}
