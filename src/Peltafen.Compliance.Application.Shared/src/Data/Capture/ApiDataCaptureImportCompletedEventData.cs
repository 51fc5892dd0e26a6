/*
 * Event bus payload holding nullable tenant and user ids and the repository name, execution id and
 * data strings of an import.
 */
using System;
using Abp.Events.Bus;

namespace Peltafen.Compliance.Data.Capture
{
    [Serializable]
    public class ApiDataCaptureImportCompletedEventData : EventData
    {
        public int? TenantId { get; set; }

        public long? UserId { get; set; }

        public string RepositoryName { get; set; }

        public string ExecutionId { get; set; }

        public string Data { get; set; }
    }
}
