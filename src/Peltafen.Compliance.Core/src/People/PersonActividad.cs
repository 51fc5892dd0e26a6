/*
 * Links a person to an activity from the Descriptive catalog. A person can have several rows, and
 * Principal marks the main one.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People
{
    [Table("PersonActividad", Schema = "People")]
    public class PersonActividad : FullAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        /// <summary>
        /// Only the id, with no Person navigation, so reaching the person takes a separate query or
        /// join.
        /// </summary>
        [Required]
        public long PersonId { get; set; }

        [Required]
        public long ActividadId { get; set; }

        public bool Principal { get; set; }

        public Descriptive Actividad { get; set; }
    }
}
