/*
 * Holds a nullable Fecha with Provincia, Rol and Texto strings; every member except Id may be
 * null.
 */
using Abp.Application.Services.Dto;
using System;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneQuiebrasDto : EntityDto<long>
    {
        public DateTime? Fecha { get; set; }
        public string Provincia { get; set; }
        public string Rol { get; set; }
        public string Texto { get; set; }
    }
}
