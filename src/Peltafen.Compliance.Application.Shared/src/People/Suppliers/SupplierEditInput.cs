/*
 * Receives a supplier create or update: the person lookup fields, physical or legal person data,
 * payment contact, PEP and dynamic form data, plus a separate group for the supplier's own
 * business data. Data annotations validate it, then ABP calls Normalize, which trims the texts of
 * the first group. EnsureCorrectValues is not part of IShouldNormalize, so code that stores the
 * business group calls it directly; it trims that group and fills IdTributaria.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Data.DynamicForms;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierEditInput : IShouldNormalize
    {
        /// <summary>
        /// Range accepts null, so Id may be absent. A given Id must be at least 1, so 0 and
        /// negative values fail validation.
        /// </summary>
        [Range(1, long.MaxValue)]
        public long? Id { get; set; }

        #region Lookup Properties

        /// <summary>
        /// Required rejects null, empty and whitespace-only strings. MaxLength(128) is checked on
        /// the untrimmed value, because Normalize runs afterwards.
        /// </summary>
        [Required]
        [MaxLength(128)]
        public string Identification { get; set; }

        [Required]
        public long IdentificationTypeId { get; set; }

        public int? EmpresaId { get; set; }

        /// <summary>
        /// As a non-nullable enum, PersonType always has a value, so [Required] passes even when
        /// the client leaves it out and the enum's default is used.
        /// </summary>
        [Required]
        public PersonType PersonType { get; set; }

        [MaxLength(256)]
        public string Name { get; set; }

        [MaxLength(128)]
        public string IdTributaria { get; set; }

        public int? EmpresaTransId { get; set; }

        public int? SucursalTransId { get; set; }

        #endregion

        #region Phisyc Persons properties

        [MaxLength(150)]
        public string ApellidoMaterno { get; set; }

        [MaxLength(150)]
        public string ApellidoPaterno { get; set; }

        [MaxLength(150)]
        public string PrimerNombre { get; set; }

        [MaxLength(150)]
        public string SegundoNombre { get; set; }

        #endregion

        #region Juridic Persons properties

        public DateTime? FechaConstitucionSociedad { get; set; }
        public DateTime? FechaInscripcion { get; set; }
        [MaxLength(20)]
        public string NumeroInscripcion { get; set; }
        public long? FormaJuridicaId { get; set; }

        #endregion

        public long? ActividadId { get; set; }
        public long? CondicionFiscalId { get; set; }
        public DateTime? FechaIngreso { get; set; }

        #region PAGOS

        [MaxLength(256)]
        public string NombreContactoPagos { get; set; }

        [MaxLength(256)]
        public string TelefonoPagos { get; set; }

        [MaxLength(256)]
        public string MailPagos { get; set; }

        #endregion

        #region PEP properties

        public bool EsPep { get; set; }

        [MaxLength(128)]
        public string PepRelation { get; set; }

        [MaxLength(128)]
        public string PepTitularName { get; set; }

        [MaxLength(128)]
        public string PepPolitcalPosition { get; set; }

        [MaxLength(128)]
        public string PepOrganization { get; set; }

        public DateTime? PepStartPosition { get; set; }

        public DateTime? PepEndPosition { get; set; }

        #endregion

        #region Sujeto Obligado Properties

        public bool? EsSujetoObligado { get; set; }
        public long? TipoSujetoObligadoId { get; set; }

        #endregion

        #region DUE DILLIGENCE PROPERTIES

        public long? CurrentDueDilligenceProcessId { get; set; }

        #endregion

        #region EXTERNALS

        public long? ExternalUserId { get; set; }

        #endregion

        /// <summary>
        /// DynFormData and DFormData below are two separate form payloads, and Normalize touches
        /// neither.
        /// </summary>
        public DynFormData DynFormData { get; set; }

        #region UpdateSupplier: the supplier's own business data and attached form data

        public long? MainPersonId { get; set; }

        [MaxLength(256)]
        public string BusinessName { get; set; }

        [MaxLength(256)]
        public string MainContribution { get; set; }

        [MaxLength(256)]
        public string RepresentanteLegal { get; set; }

        public long? AgenteRetencionId { get; set; }

        public bool ContabilidadEnLinea { get; set; }

        public DynFormData DFormData { get; set; }

        #endregion

        /// <summary>
        /// Trims fourteen text fields and sets any that IsPresent rejects to null. For example, if
        /// IsPresent accepts "  Ana " for PrimerNombre, it becomes "Ana". IdTributaria,
        /// BusinessName, MainContribution and RepresentanteLegal are left to EnsureCorrectValues.
        /// </summary>
        public void Normalize()
        {
            // Identification is trimmed here and again in EnsureCorrectValues. Trimming twice
            // gives the same result, so calling both in either order is harmless.
            Identification = Identification.IsPresent() ? Identification.Trim() : null;
            Name = Name.IsPresent() ? Name.Trim() : null;
            ApellidoMaterno = ApellidoMaterno.IsPresent() ? ApellidoMaterno.Trim() : null;
            ApellidoPaterno = ApellidoPaterno.IsPresent() ? ApellidoPaterno.Trim() : null;
            PrimerNombre = PrimerNombre.IsPresent() ? PrimerNombre.Trim() : null;
            SegundoNombre = SegundoNombre.IsPresent() ? SegundoNombre.Trim() : null;
            NumeroInscripcion = NumeroInscripcion.IsPresent() ? NumeroInscripcion.Trim() : null;
            NombreContactoPagos = NombreContactoPagos.IsPresent() ? NombreContactoPagos.Trim() : null;
            TelefonoPagos = TelefonoPagos.IsPresent() ? TelefonoPagos.Trim() : null;
            MailPagos = MailPagos.IsPresent() ? MailPagos.Trim() : null;
            PepRelation = PepRelation.IsPresent() ? PepRelation.Trim() : null;
            PepTitularName = PepTitularName.IsPresent() ? PepTitularName.Trim() : null;
            PepPolitcalPosition = PepPolitcalPosition.IsPresent() ? PepPolitcalPosition.Trim() : null;
            PepOrganization = PepOrganization.IsPresent() ? PepOrganization.Trim() : null;
        }

        /// <summary>
        /// Trims the texts UpdateSupplier stores (blank ones become null); a legal person with no
        /// tax id takes its identification as tax id.
        /// </summary>
        public void EnsureCorrectValues()
        {
            // Identification is trimmed before the IdTributaria fallback below, so an
            // identification copied into IdTributaria is already trimmed.
            Identification = Identification.IsPresent() ? Identification.Trim() : null;
            BusinessName = BusinessName.IsPresent() ? BusinessName.Trim() : null;
            MainContribution = MainContribution.IsPresent() ? MainContribution.Trim() : null;
            RepresentanteLegal = RepresentanteLegal.IsPresent() ? RepresentanteLegal.Trim() : null;
            IdTributaria = IdTributaria.IsPresent() ? IdTributaria.Trim() : null;

            // Take a person type other than Fisica, Identification " 30-1234 " and IdTributaria
            // null: Identification becomes "30-1234" and IdTributaria takes that value. A Fisica
            // person with no tax id keeps IdTributaria null. A tax id that is present is never
            // overwritten, and if Identification ended up null, IdTributaria stays null.
            if (PersonType != PersonType.Fisica && IdTributaria == null)
                IdTributaria = Identification;
        }
    }
}
