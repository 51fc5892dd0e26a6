/*
 * Holds CodigoImpuesto, NombreImpuesto, a nullable FechaInscripcion and Estado as free text; no
 * attribute limits any field.
 */
using Abp.Application.Services.Dto;
using System;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneImpuestosDto : EntityDto<long>
    {
        public string CodigoImpuesto { get; set; }
        public string NombreImpuesto { get; set; }
        public DateTime? FechaInscripcion { get; set; }
        public string Estado { get; set; }
    }
}
