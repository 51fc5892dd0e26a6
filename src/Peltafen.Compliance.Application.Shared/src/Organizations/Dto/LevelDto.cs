using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// A level of the organization tree (for example company or branch).
    /// </summary>
    public class LevelDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public bool? UseAsDefaultInNewTenants { get; set; }

        public bool Erasable { get; set; }
    }
}
