/*
 * Flat row for the supplier list. It holds ids, name and identification, the resolved
 * identification type and empresa names, person type as a byte, risk figures, due diligence
 * result, creation time and deleted flag.
 */
using System;
using Peltafen.Compliance.People.DueDilligence;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierListViewDto
    {
        public long Id { get; set; }
        public long PersonId { get; set; }

        public string Name { get; set; }
        public string Identification { get; set; }

        public string IdentificationTypeName { get; set; }
        public string EmpresaName { get; set; }

        public byte PersonType { get; set; }
        public int? RiskAssessmentIgr { get; set; }
        public decimal? RiskAssessmentPonderacionTotal { get; set; }
        public DueDilligenceProcessResult? DueDilligenceProcessResult { get; set; }

        public DateTime CreationTime { get; set; }
        public bool IsDeleted { get; set; }
    }
}
