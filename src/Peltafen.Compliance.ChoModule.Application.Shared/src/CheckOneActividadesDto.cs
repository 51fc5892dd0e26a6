/*
 * Holds CodClae, Descripcion, a nullable FechaInicio and principal, which is kept as a string
 * rather than a bool, plus the inherited Id.
 */
using Abp.Application.Services.Dto;
using System;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneActividadesDto : EntityDto<long>
    {
        public string CodClae { get; set; }
        public string Descripcion { get; set; }
        public DateTime? FechaInicio { get; set; }
        public string principal { get; set; }
    }
}
