/*
 * One workflow job with a string Id: its instance, previous job, unit, users, state, priority,
 * dates and comment. Each unit or user id has a matching DTO below, and each DTO can be filled or
 * left null on its own.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Organizations.Dto;

namespace Peltafen.Compliance.Workflows
{
    public class JobDto : EntityDto<string>
    {
        public string InstanceId { get; set; }
        public string PrevJobId { get; set; }
        public long AssignedOUId { get; set; }
        public bool AssignedToManager { get; set; }
        /// <summary>
        /// AssigneeUserId and AssignedUserId are separate ids, each with its own UserListDto below.
        /// </summary>
        public long? AssigneeUserId { get; set; }
        public long? AssignedUserId { get; set; }
        public JobState State { get; set; }
        public JobPriority Priority { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public long? CreatedByUserId { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool Returned { get; set; }
        public DateTime? PosponedTo { get; set; }
        public DateTime? TreatedOnUtc { get; set; }
        public long? TreatedByUserId { get; set; }
        public string Comment { get; set; }
        public string StepId { get; set; }
        /// <summary>
        /// TakenAtUtc and TakenByUserId pair with TakenByUser, as TreatedOnUtc and TreatedByUserId
        /// pair with TreatedByUser.
        /// </summary>
        public DateTime? TakenAtUtc { get; set; }
        public long? TakenByUserId { get; set; }

        public WorkflowInstanceDto Instance { get; set; }
        public OrganizationUnitDto AssignedOU { get; set; }
        public UserListDto AssigneeUser { get; set; }
        public UserListDto AssignedUser { get; set; }
        public UserListDto CreatedByUser { get; set; }
        public UserListDto TreatedByUser { get; set; }
        public UserListDto TakenByUser { get; set; }
    }
}
