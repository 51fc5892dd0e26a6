/*
 * Holds four strings, NumeroActa, Tipo, Marca and Clase, with the long Id inherited from
 * EntityDto<long>.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneMarcasDto : EntityDto<long>
    {
        public string NumeroActa { get; set; }
        public string Tipo { get; set; }
        public string Marca { get; set; }
        public string Clase { get; set; }
    }
}
