/*
 * Holds NombreCausa, CUIT, Nombre, Expediente and Juzgado as text, Secreto as a string rather than
 * a bool, and FechaCausa, its only nullable value member.
 */
using Abp.Application.Services.Dto;
using System;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneLegalesDto : EntityDto<long>
    {
        public string NombreCausa { get; set; }
        public string CUIT { get; set; }
        public string Nombre { get; set; }
        public string Expediente { get; set; }
        public string Juzgado { get; set; }
        public string Secreto { get; set; }
        public DateTime? FechaCausa { get; set; }
    }
}
