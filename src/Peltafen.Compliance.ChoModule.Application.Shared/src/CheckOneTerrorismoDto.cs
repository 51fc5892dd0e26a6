/*
 * Holds Fuente, Url and Cargo strings, a nullable FechaNovedad and a nullable decimal Precision,
 * the same members as CheckOneNoticiasAdversasDto.
 */
using Abp.Application.Services.Dto;
using System;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneTerrorismoDto : EntityDto<long>
    {
        public string Fuente { get; set; }
        public string Url { get; set; }
        public string Cargo { get; set; }
        public DateTime? FechaNovedad { get; set; }
        public decimal? Precision { get; set; }
    }
}
