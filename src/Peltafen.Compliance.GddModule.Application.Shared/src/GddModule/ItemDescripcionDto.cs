using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// An item of a description type.
    /// </summary>
    public class ItemDescripcionDto : EntityDto
    {
        public int TipoDescripcionId { get; set; }

        public string Leyenda { get; set; }

        public string Abreviatura { get; set; }
    }
}
