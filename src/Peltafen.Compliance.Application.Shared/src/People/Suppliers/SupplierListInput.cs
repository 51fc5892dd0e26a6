/*
 * Filters, pages and sorts suppliers by name, identification, risk level, due diligence result and
 * deleted state. Normalize fills the defaults.
 */
using System;
using Peltafen.Compliance.Dto;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierListInput : PagedAndSortedInputDto, IShouldNormalize
    {
        public string Name { get; set; }
        public string Identification { get; set; }
        public int? RiskLevel { get; set; }
        /// <summary>
        /// An int here, while SupplierListViewDto uses the nullable DueDilligenceProcessResult
        /// enum.
        /// </summary>
        public int? DueDilligenceProcessResult { get; set; }
        public bool ShowDeletedItems { get; set; }

        public void Normalize()
        {
            // A null, empty or whitespace-only Sorting falls back to "Name", and any other value
            // the client sends is kept.
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "Name";
            }

            Name = Name.IsPresent() ? Name.Trim() : null;
            Identification = Identification.IsPresent() ? Identification.Trim() : null;
        }
    }
}
