/*
 * Links one user to one position within one organization unit, by ids only, with no navigation
 * properties or tenant column.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.OrganizationUnitEx
{
    /// <summary>
    /// The position a member holds in an organization unit.
    /// </summary>
    [Table("OrganizationUnitUserPosition")]
    public class OrganizationUnitUserPosition : Entity<long>
    {
        /// <summary>
        /// Lets the ORM build rows without arguments.
        /// </summary>
        public OrganizationUnitUserPosition()
        {
        }

        /// <summary>
        /// Takes the three ids as given, without looking any of them up.
        /// </summary>
        public OrganizationUnitUserPosition(long organizationUnitId, long userId, long positionId)
        {
            OrganizationUnitId = organizationUnitId;
            UserId = userId;
            PositionId = positionId;
        }

        public long OrganizationUnitId { get; set; }

        public long UserId { get; set; }

        public long PositionId { get; set; }
    }
}
