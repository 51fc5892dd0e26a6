using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.DynamicForms;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// A customer with its person, its personal and fiscal data, its descriptive values and
    /// its last risk assessment.
    /// </summary>
    public class CustomerDto : FullAuditedEntityDto<long>
    {
        public PersonDto2 Person { get; set; }

        public string PrimerNombre { get; set; }

        public string SegundoNombre { get; set; }

        public string ApellidoPaterno { get; set; }

        public string ApellidoMaterno { get; set; }

        public DateTime? FechaNacimiento { get; set; }

        public string LugarNacimiento { get; set; }

        public PaisDto Nacionalidad { get; set; }

        public DescriptiveDto Sexo { get; set; }

        public bool EsPep { get; set; }

        public DescriptiveDto Ocupacion { get; set; }

        public DescriptiveDto CondicionLaboral { get; set; }

        public DateTime? FechaConstitucionSociedad { get; set; }

        public DateTime? FechaInscripcion { get; set; }

        public string NumeroInscripcion { get; set; }

        public string Email1 { get; set; }

        public string Email2 { get; set; }

        public string Phone1 { get; set; }

        public string Phone2 { get; set; }

        public bool? EsSujetoObligado { get; set; }

        public DescriptiveDto TipoSujetoObligado { get; set; }

        public DescriptiveDto Actividad { get; set; }

        public DescriptiveDto CondicionFiscal { get; set; }

        public DateTime? FechaIngreso { get; set; }

        public UserListDto OficialCuentaUser { get; set; }

        public decimal? PerfilTransaccional { get; set; }

        public decimal? PerfilDocumental { get; set; }

        public DateTime? VencimientoKYC { get; set; }

        public int? RiskAssessmentIgr { get; set; }

        public decimal? RiskAssessmentPonderacionTotal { get; set; }

        public DynFormData DynFormData { get; set; }
    }
}
