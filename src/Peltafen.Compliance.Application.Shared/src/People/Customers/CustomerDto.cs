/*
 * Carries a customer both ways: filled with its person, descriptive lookups and risk figures when
 * read, and sent back as the save input. Most lookups come as an id paired with the loaded object
 * (Sexo, Ocupacion, Actividad and others), while some (EstadoCivilId, FormaJuridicaId, PepPaisId,
 * CanalOperacionId, PerfilInversorId) carry only the id. EnsureCorrectValues changes the instance
 * in place: it cleans five text fields, then fills IdTributaria from Identification when the
 * person type and an empty tax id call for it.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.DynamicForms;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// A customer with its person, its personal and fiscal data, its descriptive values and
    /// its last risk assessment; also the input of UpdateCustomer (no Id: a new customer), with
    /// the customer's own identification, business and credit data and its attached form data.
    /// </summary>
    public class CustomerDto : FullAuditedEntityDto<long?>
    {
        public PersonDto2 Person { get; set; }

        public string PrimerNombre { get; set; }

        public string SegundoNombre { get; set; }

        public string ApellidoPaterno { get; set; }

        public string ApellidoMaterno { get; set; }

        public DateTime? FechaNacimiento { get; set; }

        public string LugarNacimiento { get; set; }

        public long? NacionalidadId { get; set; }

        /// <summary>
        /// Loaded country matching NacionalidadId; a PaisDto, the same type the edit form's Paises
        /// list holds.
        /// </summary>
        public PaisDto Nacionalidad { get; set; }

        public long? SexoId { get; set; }

        public DescriptiveDto Sexo { get; set; }

        public bool EsPep { get; set; }

        public long? PepPaisId { get; set; }

        public string PepCargo { get; set; }

        public string PepOrganismo { get; set; }

        public long? EstadoCivilId { get; set; }

        public long? OcupacionId { get; set; }

        public DescriptiveDto Ocupacion { get; set; }

        public long? CondicionLaboralId { get; set; }

        public DescriptiveDto CondicionLaboral { get; set; }

        public DateTime? FechaConstitucionSociedad { get; set; }

        public DateTime? FechaInscripcion { get; set; }

        public string NumeroInscripcion { get; set; }

        public long? FormaJuridicaId { get; set; }

        public string Email1 { get; set; }

        public string Email2 { get; set; }

        public string Phone1 { get; set; }

        public string Phone2 { get; set; }

        public bool? EsSujetoObligado { get; set; }

        public long? TipoSujetoObligadoId { get; set; }

        public DescriptiveDto TipoSujetoObligado { get; set; }

        public long? ActividadId { get; set; }

        public DescriptiveDto Actividad { get; set; }

        public long? CondicionFiscalId { get; set; }

        public DescriptiveDto CondicionFiscal { get; set; }

        public DateTime? FechaIngreso { get; set; }

        public long? OficialCuentaUserId { get; set; }

        public UserListDto OficialCuentaUser { get; set; }

        public long? CanalOperacionId { get; set; }

        public long? PerfilInversorId { get; set; }

        public decimal? PerfilTransaccional { get; set; }

        public decimal? PerfilDocumental { get; set; }

        public DateTime? VencimientoKYC { get; set; }

        /// <summary>
        /// Both risk figures are nullable, an int and a decimal, and either may be absent.
        /// </summary>
        public int? RiskAssessmentIgr { get; set; }

        public decimal? RiskAssessmentPonderacionTotal { get; set; }

        /// <summary>
        /// Same type as DFormData further down; the two are separate properties and hold separate
        /// values.
        /// </summary>
        public DynFormData DynFormData { get; set; }

        public string Identification { get; set; }

        /// <summary>
        /// A non-nullable long, so an omitted value reads zero rather than null.
        /// </summary>
        public long IdentificationTypeId { get; set; }

        public string BusinessName { get; set; }

        /// <summary>
        /// Decides in EnsureCorrectValues whether IdTributaria may be filled from Identification;
        /// any value other than Fisica counts.
        /// </summary>
        public PersonType PersonType { get; set; }

        public string MainContribution { get; set; }

        public bool RetentionAgent { get; set; }

        public string MotherCompany { get; set; }

        public decimal? CreditAmount { get; set; }

        public int? CreditDays { get; set; }

        public DateTime? CreditInfoChange { get; set; }

        /// <summary>
        /// Nullable enum, so the credit status may be absent.
        /// </summary>
        public ApprovalStatus? CreditStatus { get; set; }

        public string IdTributaria { get; set; }

        public long? MainPersonId { get; set; }

        public int? EmpresaId { get; set; }

        public int? EmpresaTransId { get; set; }

        public int? SucursalTransId { get; set; }

        public DynFormData DFormData { get; set; }

        /// <summary>
        /// Trims the texts (blank ones become null); a legal person with no tax id takes its
        /// identification as tax id.
        /// </summary>
        public void EnsureCorrectValues()
        {
            // A present value is trimmed, anything else stored as null; e.g. " X1 " becomes "X1".
            Identification = Identification.IsPresent() ? Identification.Trim() : null;
            BusinessName = BusinessName.IsPresent() ? BusinessName.Trim() : null;
            MainContribution = MainContribution.IsPresent() ? MainContribution.Trim() : null;
            MotherCompany = MotherCompany.IsPresent() ? MotherCompany.Trim() : null;
            // The tax id is cleaned before the check below, so a blank one is already null there
            // and can be replaced.
            IdTributaria = IdTributaria.IsPresent() ? IdTributaria.Trim() : null;

            // Runs after Identification is trimmed, so the copied value is the trimmed one: for a
            // non-Fisica person with Identification " 3071 " and a blank IdTributaria,
            // IdTributaria ends as "3071". A Fisica person's null tax id stays null, and a null
            // Identification leaves it null too.
            if (PersonType != PersonType.Fisica && IdTributaria == null)
                IdTributaria = Identification;
        }
    }
}
