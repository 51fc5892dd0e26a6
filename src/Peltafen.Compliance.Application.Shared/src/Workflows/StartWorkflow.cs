/*
 * Start request for a workflow: the workflow, the event behind it, an optional treating unit, user
 * and person, and the treatment and view endpoints. No field carries validation attributes, and
 * every type here is nullable, so any field may be null.
 */
using System;

namespace Peltafen.Compliance.Workflows
{
    public class StartWorkflow
    {
        public string WorkflowId { get; set; }

        public string EventId { get; set; }
        public string EventName { get; set; }
        public string EventType { get; set; }
        public string EventSource { get; set; }
        public DateTime? EventExpirationDate { get; set; }

        public long? OUTreatmentId { get; set; }
        public long? AssignedUserId { get; set; }
        public long? PersonId { get; set; }
        public string TreatmentEndpoint { get; set; }
        public string ViewEndpoint { get; set; }
    }
}
