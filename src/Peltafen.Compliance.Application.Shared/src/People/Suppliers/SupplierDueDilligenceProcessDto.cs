/*
 * Returns one versioned due diligence record of a supplier: version number, optional expiration,
 * linked process, result, comments and the id of a stored binary object.
 */
using System;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.People.DueDilligence;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierDueDilligenceProcessDto : FullAuditedEntityDto<long>
    {
        public long SupplierId { get; set; }
        public int Version { get; set; }
        public DateTime? Expiration { get; set; }
        public long? DueDilligenceProcessId { get; set; }
        public DueDilligenceProcessResult? DueDilligenceProcessResult { get; set; }
        public string Comments { get; set; }
        public Guid BinaryObjectId { get; set; }
    }
}
