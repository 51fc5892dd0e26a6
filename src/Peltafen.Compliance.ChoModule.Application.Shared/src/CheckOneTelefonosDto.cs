/*
 * Holds a Tipo string and a Telefono string, plus the inherited long Id.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneTelefonosDto : EntityDto<long>
    {
        public string Tipo { get; set; }
        public string Telefono { get; set; }
    }
}
