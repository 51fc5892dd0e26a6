/*
 * Maps one row of the ControlEjecucion table in the module's schema, keyed by a string id. Each
 * scalar id below, such as ControlId, AsignadoUserId or NotaPlanificacionId, is paired by name
 * with the navigation property of the same stem in the FK region, so the id and the loaded object
 * refer to the same row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Organizations;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// One execution of a control. The executions of a control form a chain through
    /// PrevEjecutionId and NextEjecutionId; the open one has no FechaEjecucionUtc.
    /// </summary>
    [Table("ControlEjecucion", Schema = Consts.SchemaName)]
    public class RoControlEjecucion : Entity<string>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string ControlId { get; set; }

        [MaxLength(50)]
        public string PrevEjecutionId { get; set; }

        [MaxLength(50)]
        public string NextEjecutionId { get; set; }

        [Required]
        public DateTime CreatedOnUtc { get; set; }

        [Required]
        public long CreatedByUserId { get; set; }

        /// <summary>
        /// Both assignment fields are nullable, so an execution can be assigned to an organization
        /// unit, to a user, or to neither.
        /// </summary>
        public long? AsignadoOUId { get; set; }

        public long? AsignadoUserId { get; set; }

        /// <summary>
        /// Holds an RoClobData id, built by CreateNew as "&lt;guid&gt;@&lt;tenantId&gt;". A
        /// 36-character guid plus "@" plus at most 11 characters for an int tenant id gives 48
        /// characters, which stays within 50.
        /// </summary>
        [MaxLength(50)]
        public string NotaPlanificacionId { get; set; }

        public DateTime? FechaInicioProgramada { get; set; }

        public DateTime? FechaFinalProgramada { get; set; }

        public DateTime? FechaEjecucionUtc { get; set; }

        public long? EjecutorUserId { get; set; }

        [Required]
        public RoEfectividad Efectividad { get; set; }

        [MaxLength(50)]
        public string ComentarioEjecucionId { get; set; }

        [MaxLength(50)]
        public string WorkflowInstanceId { get; set; }

        /// <summary>
        /// The action plan launched when this execution was registered.
        /// </summary>
        [MaxLength(50)]
        public string OutPlanDeAccionId { get; set; }

        /// <summary>
        /// The action plan whose verification started this execution.
        /// </summary>
        [MaxLength(50)]
        public string InPlanDeAccionId { get; set; }

        #region FK

        public RoControl Control { get; set; }

        public User CreatedByUser { get; set; }

        public OrganizationUnit AsignadoOU { get; set; }

        public User AsignadoUser { get; set; }

        public User EjecutorUser { get; set; }

        public RoClobData NotaPlanificacion { get; set; }

        public RoClobData ComentarioEjecucion { get; set; }

        public ICollection<RoControlEjecucionSystemLog> SystemLogs { get; set; }

        #endregion FK
    }
}
