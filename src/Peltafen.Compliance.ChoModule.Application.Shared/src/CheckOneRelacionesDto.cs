/*
 * Holds Identificador, Nombre and Relacion like the other Rel DTOs, and adds a nullable Fecha.
 */
using Abp.Application.Services.Dto;
using System;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneRelacionesDto : EntityDto<long>
    {
        public string Identificador { get; set; }
        public string Nombre { get; set; }
        public string Relacion { get; set; }
        public DateTime? Fecha { get; set; }
    }
}
