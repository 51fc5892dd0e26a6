using Peltafen.Compliance.Documents;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// Finds the tenant's users to grant them PermissionRequired on a chapter; Filter matches the
    /// name, surname, user name or email.
    /// </summary>
    public class FindChapterPermissionsInput : PagedAndFilteredInputDto
    {
        public UserDocumentTypePermission PermissionRequired { get; set; }
    }
}
