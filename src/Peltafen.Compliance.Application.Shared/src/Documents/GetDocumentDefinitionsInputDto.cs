/*
 * Paged, sorted query input for document definitions with optional filter values.
 */
using Peltafen.Compliance.Dto;
using Abp.Runtime.Validation;
using System;

namespace Peltafen.Compliance.Documents
{
    public class GetDocumentDefinitionsInputDto : PagedAndSortedInputDto, IShouldNormalize
    {

        public virtual string Filter { get; set; }
        public virtual DateTime? VigenciaStart { get; set; }
        public virtual DateTime? VigenciaEnd { get; set; }
        public virtual int? TypeId { get; set; }
        public virtual int? StatusId { get; set; }


        /// <summary>
        /// With no sort given, results order by EffectiveDate ascending; a whitespace-only Sorting
        /// is kept, since IsNullOrEmpty does not treat it as empty.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrEmpty(Sorting))
            {
                Sorting = "EffectiveDate ASC";
            }
        }
    }
}
