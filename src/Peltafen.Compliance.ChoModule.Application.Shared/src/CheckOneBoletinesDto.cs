/*
 * Holds a nullable Anio with Pais, Provincia, Extracto and UrlDocumento strings; no attribute
 * limits the length of any field.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneBoletinesDto : EntityDto<long>
    {
        public int? Anio { get; set; }
        public string Pais { get; set; }
        public string Provincia { get; set; }
        public string Extracto { get; set; }
        public string UrlDocumento { get; set; }
    }
}
