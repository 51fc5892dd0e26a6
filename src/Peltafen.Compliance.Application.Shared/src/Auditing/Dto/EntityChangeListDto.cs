using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Auditing.Dto
{
    /// <summary>
    /// One recorded change of an entity.
    /// </summary>
    public class EntityChangeListDto : EntityDto<long>
    {
        public System.DateTime ChangeTime { get; set; }

        public string EntityId { get; set; }

        public string EntityTypeFullName { get; set; }
    }

    /// <summary>
    /// One changed property of a recorded entity change.
    /// </summary>
    public class EntityPropertyChangeDto : EntityDto<long>
    {
        public string PropertyName { get; set; }

        public string OriginalValue { get; set; }

        public string NewValue { get; set; }
    }
}
