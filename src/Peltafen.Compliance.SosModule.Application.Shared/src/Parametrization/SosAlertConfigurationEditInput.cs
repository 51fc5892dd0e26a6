/*
 * Holds the create or edit form for an alert configuration. Data annotations check the name,
 * workflow id, risk level and serialized rule set. A null Id marks a new configuration.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Data.Rules;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAlertConfigurationEditInput
    {
        public RuleSet RuleSet { get; set; }

        public SosAuditoriaIncumplimiento AuditoriaIncumplimiento { get; set; }

        public long? Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        /// <summary>
        /// The workflow id is required and limited to 50 characters.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string WorkflowId { get; set; }

        [Required]
        public SosWorkflowMappingMode WorkflowMappingMode { get; set; }

        [Required]
        public SosAlertSkipOption PersonSkipOption { get; set; }

        [Required]
        public bool GroupPersonInCases { get; set; }

        /// <summary>
        /// Has no range attribute, so any int or null passes validation.
        /// </summary>
        public int? DaysToExpiration { get; set; }

        /// <summary>
        /// Risk level is limited to 0–5.
        /// </summary>
        [Required]
        [Range(0, 5)]
        public int RiskLevel { get; set; }

        public string Documentation { get; set; }

        /// <summary>
        /// The serialized rule set is required, while the RuleSet object itself is not validated
        /// here.
        /// </summary>
        [Required]
        public string SerializedRuleSet { get; set; }

        public string SerializedAuditoriaIncumplimiento { get; set; }

        [Required]
        public bool IsEnabled { get; set; }

        public DateTime? ApprovedOnUtc { get; set; }

        public long? ApprovedByUserId { get; set; }
    }
}
