/*
 * Holds Fuente and Url strings, a nullable FechaNovedad and a nullable decimal Precision; it has
 * no Cargo member.
 */
using Abp.Application.Services.Dto;
using System;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneLicitacionesDto : EntityDto<long>
    {
        public string Fuente { get; set; }
        public string Url { get; set; }
        public DateTime? FechaNovedad { get; set; }
        public decimal? Precision { get; set; }
    }
}
