using System.Collections.Generic;
using Abp.Notifications;

namespace Peltafen.Compliance.Notifications.Dto
{
    /// <summary>
    /// A notification a background worker asks the host to publish to users of a tenant (TenantId
    /// 0 means the host), through the internal notification API.
    /// </summary>
    public class WorkerNotificationData
    {
        public int TenantId { get; set; }

        public long[] UserIds { get; set; }

        public string NotificationName { get; set; }

        public string Message { get; set; }

        public NotificationSeverity Severity { get; set; }

        public string DownloadUrl { get; set; }

        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
    }
}
