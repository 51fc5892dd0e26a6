/*
 * Paged, sorted query input for documents with optional filter, type and status values.
 */
using Peltafen.Compliance.Dto;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.Documents
{
    public class GetDocumentsInputDto : PagedAndSortedInputDto, IShouldNormalize
    {

        public virtual string Filter { get; set; }

        public virtual int? TypeId { get; set; }
        public virtual int? StatusId { get; set; }




        /// <summary>
        /// An empty sort falls back to the EffectiveDate of the DocumentDefinition, ascending.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrEmpty(Sorting))
            {
                Sorting = "DocumentDefinition.EffectiveDate ASC";
            }
        }
    }
}
