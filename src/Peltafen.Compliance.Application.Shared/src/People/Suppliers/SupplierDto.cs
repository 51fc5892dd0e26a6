/*
 * Returns a supplier as stored. It holds the person id, names for a physical person and
 * registration data for a legal person. It also has activity and tax condition, payment contact,
 * PEP and obligated-subject details, and the due diligence result and current process. External
 * user, risk assessment figures and serialized dynamic form data follow, plus expanded related
 * objects.
 */
using System;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People.DueDilligence;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.RiskMatrix.Operational;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierDto : FullAuditedEntityDto<long>
    {
        public long PersonId { get; set; }

        #region Physic persons properties

        public string ApellidoMaterno { get; set; }
        public string ApellidoPaterno { get; set; }
        public string PrimerNombre { get; set; }
        public string SegundoNombre { get; set; }

        #endregion

        #region Juridic Persons properties

        public DateTime? FechaConstitucionSociedad { get; set; }
        public DateTime? FechaInscripcion { get; set; }
        public string NumeroInscripcion { get; set; }
        public long? FormaJuridicaId { get; set; }

        #endregion

        public long? ActividadId { get; set; }
        public long? CondicionFiscalId { get; set; }
        public DateTime? FechaIngreso { get; set; }

        #region PAGOS

        public string NombreContactoPagos { get; set; }
        public string TelefonoPagos { get; set; }
        public string MailPagos { get; set; }

        #endregion

        #region PEP properties

        /// <summary>
        /// EsPep is a plain bool while EsSujetoObligado is nullable, so only the latter can be left
        /// unset.
        /// </summary>
        public bool EsPep { get; set; }
        public string PepRelation { get; set; }
        public string PepTitularName { get; set; }
        public string PepPolitcalPosition { get; set; }
        public string PepOrganization { get; set; }
        public DateTime? PepStartPosition { get; set; }
        public DateTime? PepEndPosition { get; set; }

        #endregion

        #region Sujeto Obligado Properties

        public bool? EsSujetoObligado { get; set; }
        public long? TipoSujetoObligadoId { get; set; }

        #endregion

        #region DUE Dilligence Properties

        /// <summary>
        /// Nullable, so a supplier with no due diligence result carries null.
        /// CurrentDueDilligenceProcessId points at the current process.
        /// </summary>
        public DueDilligenceProcessResult? DueDilligenceProcessResult { get; set; }
        public long? CurrentDueDilligenceProcessId { get; set; }

        #endregion

        #region EXTERNALS

        public long? ExternalUserId { get; set; }

        #endregion

        /// <summary>
        /// The id, both figures and the expanded RiskAssessment are all nullable, so a supplier can
        /// carry no assessment at all.
        /// </summary>
        public long? RiskAssessmentId { get; set; }
        public int? RiskAssessmentIgr { get; set; }
        public decimal? RiskAssessmentPonderacionTotal { get; set; }
        public RiskAssessmentDto RiskAssessment { get; set; }

        /// <summary>
        /// Dynamic form data travels here as a string, while SupplierEditInput takes it as a
        /// DynFormData object.
        /// </summary>
        public string SerializedDynFormData { get; set; }

        // Foreign props
        public PersonDto2 Person { get; set; }

        /// <summary>
        /// Expanded lookup objects for ActividadId, CondicionFiscalId, TipoSujetoObligadoId and
        /// FormaJuridicaId.
        /// </summary>
        public DescriptiveDto Actividad { get; set; }
        public DescriptiveDto CondicionFiscal { get; set; }
        public DescriptiveDto TipoSujetoObligado { get; set; }
        public DescriptiveDto FormaJuridica { get; set; }
    }
}
