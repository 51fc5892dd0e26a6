using System;

namespace Peltafen.Compliance.People.Suppliers
{
    /// <summary>
    /// A row of the supplier list: the supplier with its person's name, identification and
    /// company (read from a query over People.Supplier and People.Person).
    /// </summary>
    public class SupplierListView
    {
        public long Id { get; set; }

        public int TenantId { get; set; }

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
