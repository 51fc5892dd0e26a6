using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// A person (natural or legal) with its identification and the company and branch it is
    /// served by.
    /// </summary>
    public class PersonDto2 : EntityDto<long>
    {
        public string Name { get; set; }

        public string Identification { get; set; }

        public IdentificationTypeDto IdentificationType { get; set; }

        public PersonType PersonType { get; set; }

        public string IdTributaria { get; set; }

        public int? EmpresaTransId { get; set; }

        public EmpresaDto EmpresaTrans { get; set; }

        public SucursalDto SucursalTrans { get; set; }
    }
}
