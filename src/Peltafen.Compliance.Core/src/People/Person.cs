/*
 * Person entity that Customer and Supplier (by PersonId), Domicilio and PersonActividad, and
 * CorporateStructure all refer to: a tenant-scoped row with identification, name, type and company
 * links.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People
{
    [Table("Person", Schema = "People")]
    public class Person : FullAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string Identification { get; set; }

        /// <summary>
        /// Required, so every person needs an identification type from the tenant's
        /// IdentificationType catalog.
        /// </summary>
        [Required]
        public long IdentificationTypeId { get; set; }

        /// <summary>
        /// Null when the tenant setting People.SharePeopleBetweenEmpresas is true, meaning the
        /// person is one for all the tenant's companies.
        /// </summary>
        public int? EmpresaId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        [Required]
        public PersonType PersonType { get; set; }

        [MaxLength(128)]
        public string IdTributaria { get; set; }

        /// <summary>
        /// EmpresaTransId and SucursalTransId are separate optional links, loaded through
        /// EmpresaTrans and SucursalTrans.
        /// </summary>
        public int? EmpresaTransId { get; set; }

        public int? SucursalTransId { get; set; }

        public IdentificationType IdentificationType { get; set; }

        public Empresa Empresa { get; set; }

        public Empresa EmpresaTrans { get; set; }

        public Sucursal SucursalTrans { get; set; }
    }
}
