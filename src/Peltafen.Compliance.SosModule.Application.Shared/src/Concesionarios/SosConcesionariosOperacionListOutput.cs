/*
 * One page of SosConcesionariosOperacionListView rows together with DescriptiveDto arrays named
 * OperacionTipoIds and ProductoIds, the same shape as the Alyc and banking list outputs.
 */
using Abp.Application.Services.Dto;

using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    public class SosConcesionariosOperacionListOutput
    {
        public PagedResultDto<SosConcesionariosOperacionListView> Operations { get; set; }
        public DescriptiveDto[] OperacionTipoIds { get; set; }
        public DescriptiveDto[] ProductoIds { get; set; }
    }
}
