/*
 * Flattens a customer and its person into one list row, with the display names of its
 * identification type and of its EmpresaName, its person type as a byte, and two nullable risk
 * assessment figures.
 */
using System;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// A row of the customer list view.
    /// </summary>
    public class CustomerListViewDto
    {
        /// <summary>
        /// Id is the customer's own key, while PersonId points at the person it wraps.
        /// </summary>
        public long Id { get; set; }
        public long PersonId { get; set; }

        public string Name { get; set; }
        public string Identification { get; set; }

        public string IdentificationTypeName { get; set; }
        public string EmpresaName { get; set; }

        public byte PersonType { get; set; }
        public int? RiskAssessmentIgr { get; set; }
        public decimal? RiskAssessmentPonderacionTotal { get; set; }

        public DateTime CreationTime { get; set; }
        public bool IsDeleted { get; set; }
    }
}
