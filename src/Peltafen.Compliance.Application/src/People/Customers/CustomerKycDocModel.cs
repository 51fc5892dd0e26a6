/*
 * Carries one customer's data as a plain container: the customer record, its documents, a dynamic
 * form view, Domicilios entries, corporate structure entries and free-text comments.
 */
using System.Collections.Generic;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.People.Structures;

namespace Peltafen.Compliance.People.Customers
{
    internal class CustomerKycDocModel
    {
        public string Comments { get; set; }

        public CustomerDto Customer { get; set; }

        /// <summary>
        /// The list properties start empty, so callers can add items without a null check, while
        /// Customer and CustomerDynamicFormView stay null until set.
        /// </summary>
        public List<CustomerDocumentDto> Documents { get; set; } = new List<CustomerDocumentDto>();

        public FormView CustomerDynamicFormView { get; set; }

        public List<DomicilioDto> Domicilios { get; set; } = new List<DomicilioDto>();

        public List<CorporateStructureDto> CorporateStructure { get; set; } = new List<CorporateStructureDto>();
    }
}
