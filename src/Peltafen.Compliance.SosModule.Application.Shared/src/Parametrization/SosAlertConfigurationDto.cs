/*
 * Shows one alert configuration with the full ABP audit fields. It carries the rule set and the
 * non-compliance audit settings both as objects and as serialized strings, and it adds workflow,
 * skip, grouping, expiration, risk and approval data. The approving user is present both as a
 * nested UserListDto and as a nullable id.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAlertConfigurationDto : FullAuditedEntityDto<long>
    {
        public RuleSet RuleSet { get; set; }

        public WorkflowDefinitionDto Workflow { get; set; }

        public SosAuditoriaIncumplimiento AuditoriaIncumplimiento { get; set; }

        public UserListDto ApprovedByUser { get; set; }

        public string Name { get; set; }

        public string WorkflowId { get; set; }

        public SosWorkflowMappingMode WorkflowMappingMode { get; set; }

        public SosAlertSkipOption PersonSkipOption { get; set; }

        public bool GroupPersonInCases { get; set; }

        /// <summary>
        /// A nullable count of days lets "no expiration set" differ from zero.
        /// </summary>
        public int? DaysToExpiration { get; set; }

        public int RiskLevel { get; set; }

        public string Documentation { get; set; }

        public string SerializedRuleSet { get; set; }

        public string SerializedAuditoriaIncumplimiento { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// Approval time and approver id are nullable, so an unapproved configuration can be
        /// represented.
        /// </summary>
        public DateTime? ApprovedOnUtc { get; set; }

        public long? ApprovedByUserId { get; set; }
    }
}
