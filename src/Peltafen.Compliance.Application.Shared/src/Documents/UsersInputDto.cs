/*
 * Paged, sorted query input carrying a userDocumentTypePermission value.
 */
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Documents
{
    public class UsersInputDto : PagedAndSortedInputDto, IShouldNormalize
    {
        public virtual UserDocumentTypePermission userDocumentTypePermission { get; set; }

        /// <summary>
        /// Without a sort, results order by Id.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrEmpty(Sorting))
            {
                Sorting = "Id";
            }
        }
    }
}
