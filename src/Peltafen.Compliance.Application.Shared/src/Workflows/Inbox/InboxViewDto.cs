/*
 * One inbox row in a single flat shape: a workflow job with its state, priority, assignment,
 * treatment, taking, event and person data, followed by the fields of a process-inbox task with
 * its sender, status and process objects. Any field that a row's source does not set keeps its
 * default value.
 */
using System;

namespace Peltafen.Compliance.Workflows.Inbox
{
    public class InboxViewDto
    {
        public string TreatmentEndpoint { get; set; }
        public string ViewEndpoint { get; set; }
        public int TenantId { get; set; }
        public string JobId { get; set; }
        /// <summary>
        /// State and Priority are a string and an int here, whereas JobDto holds the JobState and
        /// JobPriority enums.
        /// </summary>
        public string State { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// AssignedOUId always holds a value, while the assigned user is nullable, so a row can
        /// name a unit without a user.
        /// </summary>
        public long AssignedOUId { get; set; }
        public long? AssignedUserId { get; set; }
        public string AssignedUserName { get; set; }
        public bool AssignedToManager { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime? ExpirationDate { get; set; }
        /// <summary>
        /// When the job is due (its ExpirationDate).
        /// </summary>
        public DateTime? ScheduleEndDateUtc { get; set; }
        /// <summary>
        /// Treatment and taking each come as a time, a user id and a user name, and all of them are
        /// nullable.
        /// </summary>
        public DateTime? TreatedOnUtc { get; set; }
        public long? TreatedByUserId { get; set; }
        public string TreatedByUserName { get; set; }
        public DateTime? TakenAtUtc { get; set; }
        public long? TakenByUserId { get; set; }
        public string TakenByUserName { get; set; }
        public string InstanceId { get; set; }
        public string EventId { get; set; }
        public string EventName { get; set; }
        public string EventType { get; set; }
        public DateTime? EventExpirationDate { get; set; }
        public long? PersonId { get; set; }
        public string PersonName { get; set; }
        public string PersonIdentification { get; set; }
        public string PersonIdentificationType { get; set; }
        /// <summary>
        /// Both risk assessment values are nullable, so a row can have no assessment at all.
        /// </summary>
        public int? PersonRiskAssessmentIgr { get; set; }
        public decimal? PersonRiskAssessmentPonderacionTotal { get; set; }
        /// <summary>
        /// The user the row is for: the job's assigned user, else the user who took it.
        /// </summary>
        public long? RegardTo { get; set; }
        /// <summary>
        /// The user who started the instance.
        /// </summary>
        public long? CreatedBy { get; set; }
        public bool IsUrgent { get; set; }
        public int? EventTypeId { get; set; }
        public int? EventTypeNumeration { get; set; }
        /// <summary>
        /// The root of the job's organization unit tree.
        /// </summary>
        public long? AssignedOURootId { get; set; }

        // A task of the process inbox (WorkflowApplicationService.GetAllProcessInstanceInboxTasks).
        public long ProcessInstanceId { get; set; }
        public string Type { get; set; }
        public string Body { get; set; }
        public string Module { get; set; }
        public string EntityGroup { get; set; }
        public string EntityGuid { get; set; }
        public string Message { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// CreationTime is a DateTime, while Date is a separate string.
        /// </summary>
        public DateTime CreationTime { get; set; }
        public string Date { get; set; }
        public string Tag { get; set; }
        public Courses.Dto.Participants.CourseUserDto Sender { get; set; }
        public Organizations.Dto.OrganizationUnitDto SenderOU { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// ProcessInstanceDestinationId cannot be null and reads 0 when unset; SenderId is
        /// nullable.
        /// </summary>
        public long ProcessInstanceDestinationId { get; set; }
        public long? SenderId { get; set; }
        /// <summary>
        /// The process instance and destination objects travel alongside their ids.
        /// </summary>
        public Processes.ProcessInstance ProcessInstance { get; set; }
        public Processes.ProcessInstanceDestination ProcessInstanceDestination { get; set; }
    }
}
