using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// Creates a group (Id 0) or updates one; Name is unique within the tenant.
    /// </summary>
    public class CreateOrUpdatePycGroupInput
    {
        public long Id { get; set; }

        [Required]
        public string Name { get; set; }

        public string Descripcion { get; set; }
    }
}
