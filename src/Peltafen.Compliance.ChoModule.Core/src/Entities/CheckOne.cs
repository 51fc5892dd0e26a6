/*
 * Root record of one check, mapped to table CheckOne in schema Cho, with a long Id from
 * Entity<long>. Its scalar columns hold a flat summary of counts, amounts, dates and short labels,
 * along with the raw Json text and a Pdf byte array. Each list of details lives in a child table
 * whose rows point back through CheckOneId. The ICollection properties here are the parent side of
 * those one-to-many links. ControlRecord is a single reference to a batch control record.
 */
using Abp.Domain.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.ChoModule.Batch;

namespace Peltafen.Compliance.ChoModule.Entities
{
    [Table("CheckOne", Schema = "Cho")]
    public class CheckOne : Entity<long>
    {
        /// <summary>
        /// A non-nullable int always has a value, so [Required] never rejects it, and an unset
        /// TenantId is stored as 0.
        /// </summary>
        [Required]
        public int TenantId { get; set; }
        [Required]
        public long UserId { get; set; }
        /// <summary>
        /// This is the only required string here: validation rejects null or empty, and MaxLength
        /// caps it at 50 characters.
        /// </summary>
        [Required, MaxLength(50)]
        public string Identificador { get; set; }
        [MaxLength(191)]
        public string Nombre { get; set; }
        [MaxLength(100)]
        public string Tipo { get; set; }
        public DateTime? FechaNacimiento { get; set; }
        /// <summary>
        /// Stored as given next to FechaNacimiento; nothing in the class derives one from the
        /// other.
        /// </summary>
        public int? EdadPersona { get; set; }
        /// <summary>
        /// Each *Cant count sits beside a matching collection, such as DomiciliosCant beside
        /// DomiciliosNavigation, but the class does not keep them in step: a stored 3 says nothing
        /// about how many child rows are loaded.
        /// </summary>
        public int? DomiciliosCant { get; set; }
        [MaxLength(191)]
        public string LugarNacimiento { get; set; }
        [MaxLength(150)]
        public string Nacionalidad { get; set; }
        public string Actividad { get; set; }
        public int? ActividadCant { get; set; }
        public int? ImpuestosCant { get; set; }
        public string Impuestos { get; set; }
        public int? MarcasCant { get; set; }
        public int? CendeuCant { get; set; }
        /// <summary>
        /// Nullable decimals such as CreditoPromedio store null for an absent value rather than 0.
        /// </summary>
        public decimal? CreditoPromedio { get; set; }
        public int? ChequesRechazadosCant { get; set; }
        public int? FacturasApocrifasCant { get; set; }
        public int? LicitacionesCant { get; set; }
        public bool? TieneCompras { get; set; }
        [MaxLength(20)]
        public string EstadoFiscal { get; set; }
        [MaxLength(50)]
        public string Genero { get; set; }
        public decimal? MontoImportaciones { get; set; }
        public decimal? MontoExportaciones { get; set; }
        public bool? DefuncionReportada { get; set; }
        [MaxLength(100)]
        public string Profesion { get; set; }
        [MaxLength(100)]
        public string EstadoCivil { get; set; }
        public int? ClasePersona { get; set; }
        public int? TelefonosCant { get; set; }
        public int? RelacionesCant { get; set; }
        public int? RelFamiliaresCant { get; set; }
        public int? RelConocidosCant { get; set; }
        public int? SegurosCant { get; set; }
        public int? LegalesCant { get; set; }
        public int? BoletinesCant { get; set; }
        public int? PEPCant { get; set; }
        public int? TerrorismoCant { get; set; }
        public int? SancionadoCant { get; set; }
        public int? SujetoObligadoCant { get; set; }
        public int? NoticiasAdversasCant { get; set; }
        public int? RelSociedadesCant { get; set; }
        public int? QuiebrasCant { get; set; }
        [MaxLength(20)]
        public string NSEClase { get; set; }
        public decimal? NSEMinimo { get; set; }
        public decimal? NSEMaximo { get; set; }
        public decimal? CompromisoMensualDifer { get; set; }
        public int? CantConcQuiebras { get; set; }
        /// <summary>
        /// A column of its own, separate from ChequesRechazadosCant; the class links neither to the
        /// other.
        /// </summary>
        public int? CantChequesRechazados { get; set; }
        public int? CantJuiciosEjecutivos { get; set; }
        public int? CantidadConsTotales { get; set; }
        public int? DomicilioFiscalCant { get; set; }
        public DateTime? FechaInicioActAFIP { get; set; }
        [MaxLength(20)]
        public string TipoPoblacion { get; set; }
        [MaxLength(20)]
        public string PredictorIngr { get; set; }
        public int? PeorSitBCRA { get; set; }
        public int? ScoreVeraz { get; set; }
        public int? SituacionBCRA { get; set; }
        public decimal? SumaMontosBCRA { get; set; }
        [MaxLength(191)]
        public string TipoIngreso { get; set; }
        [MaxLength(191)]
        public string TipoSocietario { get; set; }
        /// <summary>
        /// Json and Pdf have no MaxLength, so EF maps them to unbounded columns, and every query
        /// that loads whole CheckOne entities reads them too.
        /// </summary>
        public string Json { get; set; }
        public byte[] Pdf { get; set; }
        /// <summary>
        /// Plain nullable timestamps: Entity&lt;long&gt; adds no auditing, so the code that saves a
        /// row has to fill them.
        /// </summary>
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        [MaxLength(20)]
        public string Solicitud { get; set; }
        [MaxLength(100)]
        public string DomiciliosOtros { get; set; }
        [MaxLength(100)]
        public string PaisOtros { get; set; }
        [MaxLength(100)]
        public string ObservacionesOtros { get; set; }
        
        /// <summary>
        /// Nullable, so a check can be saved with no value here.
        /// </summary>
        public long? ControlId { get; set; }

        //Navigation Properties

        public ICollection<CheckOnePEP> PEPNavigation { get; set; }
        /// <summary>
        /// The class never initializes the navigation collections, so they are null until EF
        /// populates them or code assigns them.
        /// </summary>
        public ICollection<CheckOneTerrorismo> TerrorismoNavigation { get; set; }
        public ICollection<CheckOneSancionado> SancionadoNavigation { get; set; }
        public ICollection<CheckOneSujetoObligado> SujetoObligadoNavigation { get; set; }
        public ICollection<CheckOneChqRechazados> ChqRechazadosNavigation { get; set; }
        public ICollection<CheckOneLicitaciones> LicitacionesNavigation { get; set; }
        public ICollection<CheckOneNoticiasAdversas> NoticiasAdversasNavigation { get; set; }
        public ICollection<CheckOneActividades> ActividadesNavigation { get; set; }
        public ICollection<CheckOneImpuestos> ImpuestosNavigation { get; set; }
        public ICollection<CheckOneMarcas> MarcasNavigation { get; set; }
        public ICollection<CheckOneSeguros> SegurosNavigation { get; set; }
        public ICollection<CheckOneLegales> LegalesNavigation { get; set; }
        public ICollection<CheckOneTelefonos> TelefonosNavigation { get; set; }
        public ICollection<CheckOneDomicilios> DomiciliosNavigation { get; set; }
        public ICollection<CheckOneDomicilioFiscal> DomicilioFiscalNavigation { get; set; }
        public ICollection<CheckOneBancos> BancosNavigation { get; set; }
        public ICollection<CheckOneBoletines> BoletinesNavigation { get; set; }
        public ICollection<CheckOneRelaciones> RelacionesNavigation { get; set; }
        public ICollection<CheckOneRelConocidos> RelConocidosNavigation { get; set; }
        public ICollection<CheckOneRelFamiliares> RelFamiliaresNavigation { get; set; }
        public ICollection<CheckOneRelSociedades> RelSociedadesNavigation { get; set; }
        public ICollection<CheckOneQuiebras> QuiebrasNavigation { get; set; }
        /// <summary>
        /// Single reference to a batch control record; it is null unless loaded or assigned.
        /// </summary>
        public CheckOneBatchControlRecord ControlRecord { get; set; }
    }
}
