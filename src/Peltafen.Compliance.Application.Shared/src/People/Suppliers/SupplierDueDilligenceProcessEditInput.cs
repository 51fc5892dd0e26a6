/*
 * Receives a create or update of a supplier's versioned due diligence record. Data annotations
 * validate it first, then ABP calls Normalize.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.People.DueDilligence;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierDueDilligenceProcessEditInput : IShouldNormalize
    {
        public long? Id { get; set; }

        [Required]
        public long SupplierId { get; set; }

        [Required]
        public int Version { get; set; }

        public DateTime? Expiration { get; set; }

        public long? DueDilligenceProcessId { get; set; }

        public DueDilligenceProcessResult? DueDilligenceProcessResult { get; set; }

        public string Comments { get; set; }

        [Required]
        public Guid BinaryObjectId { get; set; }

        public void Normalize()
        {
            // A Comments value that IsPresent rejects becomes null. Any other value is kept as is,
            // since ToString on a string returns that same string.
            Comments = Comments.IsPresent() ? Comments.ToString() : null;
        }
    }
}
