/*
 * Plain data for an invoice: amount, edition, number and date, plus the legal name, address and
 * tax number of the billed tenant, and the host's legal name and address.
 */
using System;
using System.Collections.Generic;

namespace Peltafen.Compliance.MultiTenancy.Accounting.Dto
{
    public class InvoiceDto
    {
        public decimal Amount { get; set; }

        public string EditionDisplayName { get; set; }

        public string InvoiceNo { get; set; }

        public DateTime InvoiceDate { get; set; }

        public string TenantLegalName { get; set; }

        /// <summary>
        /// Addresses are held as lists of lines rather than one string.
        /// </summary>
        public List<string> TenantAddress { get; set; }

        public string TenantTaxNo { get; set; }

        public string HostLegalName { get; set;  }

        public List<string> HostAddress { get; set; }
    }
}
