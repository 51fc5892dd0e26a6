/*
 * Carries an Empresa's int Id, inherited from EntityDto, and Name.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Commons
{
    public class EmpresaDto : EntityDto
    {
        public string Name { get; set; }
    }
}
