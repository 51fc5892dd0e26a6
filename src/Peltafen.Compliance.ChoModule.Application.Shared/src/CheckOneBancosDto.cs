/*
 * Holds CodigoEntidad, NombreEntidad, Periodo and Situacion as text, and nullable Monto and
 * DiasAtraso, so a missing amount or day count stays null instead of 0.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneBancosDto : EntityDto<long>
    {
        public string CodigoEntidad { get; set; }
        public string NombreEntidad { get; set; }
        public string Periodo { get; set; }
        public string Situacion { get; set; }
        public decimal? Monto { get; set; }
        public int? DiasAtraso { get; set; }
    }
}
