/*
 * Maps a boleto row in the Sos schema, fully audited with ABP soft deletion. Each row ties a
 * company, an account, a product and an agent user to the Bruto, Neto, Precio and Cantidad
 * figures, the FechaConcertacion and FechaLiquidacion dates, and an instrument's abbreviation and
 * code. All four links are required, since each id is non-nullable.
 */
using Abp.Domain.Entities.Auditing;
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Alyc
{
    [Table("AlycBoleto", Schema = "Sos")]
    [Index(nameof(CodigoBoleto), nameof(TenantId), IsUnique = true, Name = "UK_SosAlycBoleto")]
    public class SosAlycBoleto : FullAuditedEntity<long>
    {
        public SosAlycBoleto()
        {
        }

        [Required]
        public int TenantId { get; set; }

        /// <summary>
        /// CodigoBoleto is unique only within a tenant: "B-1" may appear once for each TenantId,
        /// but a second "B-1" for the same tenant breaks UK_SosAlycBoleto on save.
        /// </summary>
        [Required]
        [MaxLength(128)]
        public string CodigoBoleto { get; set; }

        [Required]
        public DateTime FechaInformacion { get; set; }

        [Required]
        public int EmpresaId { get; set; }

        [Required]
        public long CuentaId { get; set; }

        [Required]
        public long ProductoId { get; set; }

        [Required]
        public long AgenteUserId { get; set; }

        [Required]
        public decimal Bruto { get; set; }

        [Required]
        public decimal Neto { get; set; }

        [Required]
        public decimal Precio { get; set; }

        [Required]
        public int Cantidad { get; set; }

        [Required]
        public DateTime FechaConcertacion { get; set; }

        [Required]
        public DateTime FechaLiquidacion { get; set; }

        public decimal? ImporteDerechoBolsa { get; set; }

        public decimal? ImporteDerechoMercado { get; set; }

        /// <summary>
        /// The three percentages are whole numbers, unlike the decimal amounts, and each may be
        /// null independently of the ImporteDerecho amounts.
        /// </summary>
        public int? PorcentajeArancel { get; set; }

        public int? PorcentajeDerechoBolsa { get; set; }

        public int? PorcentajeDerechoMercado { get; set; }

        [Required]
        [MaxLength(30)]
        public string InstrumentoAbrev { get; set; }

        [Required]
        [MaxLength(128)]
        public string InstrumentoCodigo { get; set; }

        [Required]
        public bool AlPortador { get; set; }

        [Required]
        public bool NominativoEndosable { get; set; }
        
        public Empresa Empresa { get; set; }

        public SosCuenta Cuenta { get; set; }

        public Descriptive Producto { get; set; }

        public User AgenteUser { get; set; }

    }
}
