/*
 * Carries a customer edit from the client: person type and identification, company assignment,
 * personal, legal, contact, fiscal and profile fields as ids or values, dynamic form data and the
 * risk matrix ids. As an ICustomValidate, it has AddValidationErrors called by ABP during input
 * validation, so a missing name is reported alongside the other validation errors rather than by a
 * separate check.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Data.DynamicForms;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// A customer to create or update, with its person's data; the risk matrixes listed in
    /// RunRiskMatrixes are run for it once it is saved.
    /// </summary>
    public class CustomerEditInput : ICustomValidate
    {
        public long? Id { get; set; }

        public string Name { get; set; }

        public string Identification { get; set; }

        /// <summary>
        /// A non-nullable long, so an omitted value reads zero rather than null.
        /// </summary>
        public long IdentificationTypeId { get; set; }

        public PersonType PersonType { get; set; }

        public string IdTributaria { get; set; }

        public int? EmpresaId { get; set; }

        public int? EmpresaTransId { get; set; }

        public int? SucursalTransId { get; set; }

        public string PrimerNombre { get; set; }

        public string SegundoNombre { get; set; }

        public string ApellidoPaterno { get; set; }

        public string ApellidoMaterno { get; set; }

        public DateTime? FechaNacimiento { get; set; }

        public string LugarNacimiento { get; set; }

        public long? NacionalidadId { get; set; }

        public long? SexoId { get; set; }

        public bool EsPep { get; set; }

        public long? PepPaisId { get; set; }

        public string PepCargo { get; set; }

        public string PepOrganismo { get; set; }

        public long? EstadoCivilId { get; set; }

        public long? OcupacionId { get; set; }

        public long? CondicionLaboralId { get; set; }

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

        public long? ActividadId { get; set; }

        public long? CondicionFiscalId { get; set; }

        public DateTime? FechaIngreso { get; set; }

        public long? OficialCuentaUserId { get; set; }

        public long? CanalOperacionId { get; set; }

        public long? PerfilInversorId { get; set; }

        public decimal? PerfilTransaccional { get; set; }

        public decimal? PerfilDocumental { get; set; }

        public DynFormData DynFormData { get; set; }

        public long[] RunRiskMatrixes { get; set; }

        /// <summary>
        /// The customer's name is required: a natural person's is made of its first names and
        /// surnames, any other person's is Name.
        /// </summary>
        public void AddValidationErrors(CustomValidationContext context)
        {
            // Only PersonType decides which field is checked: a Fisica person is never checked
            // against Name, any other type never against the name parts.
            if (PersonType == PersonType.Fisica)
            {
                // One present part is enough; e.g. only ApellidoPaterno "Ruiz" passes, while all
                // four null or blank fails. The error names PrimerNombre even when another part
                // was meant to be filled.
                if (!PrimerNombre.IsPresent() && !SegundoNombre.IsPresent() && !ApellidoPaterno.IsPresent() && !ApellidoMaterno.IsPresent())
                    context.Results.Add(new ValidationResult("The PrimerNombre field is required.", new[] { nameof(PrimerNombre) }));
            }
            else if (!Name.IsPresent())
            {
                // Same pattern for any non-Fisica type, attached to Name; each call adds at most
                // one error, since the two branches exclude each other.
                context.Results.Add(new ValidationResult("The Name field is required.", new[] { nameof(Name) }));
            }
        }
    }
}
