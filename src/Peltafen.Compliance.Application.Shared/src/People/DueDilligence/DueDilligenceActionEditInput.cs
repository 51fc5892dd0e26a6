using System;
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Authorization.Users.Dto;

namespace Peltafen.Compliance.People.DueDilligence
{
    public class DueDilligenceActionEditInput
    {
        /// <summary>
        /// Supplier Id only for now.
        /// </summary>
        [Required]
        public long EntityId { get; set; }
        public long? RiskMatrixConfigurationId { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Distribution list also supported ("Email1; Email2; Email3").
        /// </summary>
        public string ExternalUserEmail { get; set; }
        public DateTime? ExternalProcessExpiration { get; set; }
        /// <summary>
        /// The state the reviewer asks the process to move to; the service checks whether the move
        /// is allowed.
        /// </summary>
        [Required]
        public DueDilligenceProcessState TargetState { get; set; }
    }
}
