/*
 * A started workflow instance with a string Id: the event and treatment fields mirror
 * StartWorkflow's, followed by creation and closing stamps. Closing time and user are nullable,
 * and each user id has a matching UserListDto.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;

namespace Peltafen.Compliance.Workflows
{
    public class WorkflowInstanceDto : EntityDto<string>
    {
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

        public DateTime CreatedOnUtc { get; set; }
        public long? CreatedByUserId { get; set; }
        public DateTime? ClosedOnUtc { get; set; }
        public long? ClosedByUserId { get; set; }

        public UserListDto CreatedByUser { get; set; }
        public UserListDto ClosedByUser { get; set; }
    }
}
