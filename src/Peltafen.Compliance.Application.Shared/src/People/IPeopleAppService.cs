/*
 * Application service contract for the people module. It covers customers with their KYC records
 * and documents, addresses (Domicilio), identification types, people settings, persons and their
 * activities, and suppliers with bank accounts, documents and due diligence records. Single
 * entities are addressed by EntityDto<long>. Lists come back as PagedResultDto or, for the
 * customer, supplier and external person grids, FullPagedResultDto, and file downloads come back
 * as FileDto. Most entities pair a Delete with a Recover or Restore call, and domicilios and
 * person activities also have a HardDelete.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Externals;
using Peltafen.Compliance.People.Settings;
using Peltafen.Compliance.People.Suppliers;

namespace Peltafen.Compliance.People
{
    public interface IPeopleAppService: IApplicationService
    {
        /// <summary>
        /// Returns the new KYC record's long id, while the other create calls here return a DTO or
        /// nothing.
        /// </summary>
        Task<long> CreateCustomerKyc(CustomerKycEditInput input);

        Task<CustomerDto> CreateOrUpdateCustomer(CustomerEditInput input);

        Task DeleteCustomer(EntityDto<long> input);
        
        Task<CustomerDto> GetCustomer(EntityDto<long> input);

        Task<CustomerEditDto> GetCustomerForEdit(EntityDto<long> input);

        Task<CustomerDto> GetCustomerForPerson(long personId);

        Task<FileDto> GetCustomerKycDocument(long customerKycId);
        
        Task<PagedResultDto<CustomerKycDto>> GetCustomerKycForList(CustomerKycListInput input);

        Task<FullPagedResultDto<CustomerListViewDto>> GetCustomersForUIList(CustomerListInput input);
        
        Task RecoverDeletedCustomer(EntityDto<long> input);
        
        Task UpdateCustomerOficialCuenta(OficialCuentaChangeEditInput input);

        Task CreateOrUpdateCustomerDocument(CustomerDocumentEditInput input);

        Task DeleteCustomerDocument(EntityDto<long> input);

        Task<FileDto> GetCustomerDocumentFileDto(EntityDto<long> input);
        Task<CustomerDocumentEditDto> GetCustomerDocumentForEdit(EntityDto<long> input);

        Task<PagedResultDto<CustomerDocumentDto>> GetCustomerDocumentsForList(CustomerDocumentListInput input);

        Task RecoverCustomerDocument(EntityDto<long> input);

        /// <summary>
        /// Takes a personId beside the usual list input and returns the same CustomerDocumentDto
        /// page type as GetCustomerDocumentsForList.
        /// </summary>
        Task<PagedResultDto<CustomerDocumentDto>> GetCustomerDocumentsForListFromPersonId(long personId, CustomerDocumentListInput input);
        
        Task<DomicilioDto> CreateOrUpdateDomicilio(DomicilioEditInput input);

        Task DeleteDomicilio(EntityDto<long> input);

        Task<DomicilioEditDto> GetDomicilioForEdit(EntityDto<long> input);

        Task<PagedResultDto<DomicilioDto>> GetDomiciliosForList(DomicilioListInput input);

        /// <summary>
        /// The id here is EntityDto&lt;long?&gt;, so it may be null, unlike the
        /// EntityDto&lt;long&gt; taken by DeleteDomicilio and RecoverDomicilio.
        /// </summary>
        Task HardDeleteDomicilio(EntityDto<long?> input);

        Task RecoverDomicilio(EntityDto<long> input);

        Task SetAsPrincipal(EntityDto<long> input);

        Task<IdentificationTypeDto> CreateOrUpdateIdentificationType(IdentificationTypeEditInput input);
        
        Task DeleteIdentificationType(EntityDto<long> input);
        
        /// <summary>
        /// Returns the edit input type itself rather than a separate edit DTO, so the result can be
        /// passed straight back to CreateOrUpdateIdentificationType.
        /// </summary>
        Task<IdentificationTypeEditInput> GetIdentificationTypeForEdit(EntityDto<long> input);
        
        Task<ListResultDto<IdentificationTypeDto>> GetIdentificationTypes();
        
        Task<PagedResultDto<IdentificationTypeDto>> GetIdentificationTypesForUIList(IdentificationTypeListInput input);
        
        Task RestoreDeletedIdentificationType(EntityDto<long> input);
        
        /// <summary>
        /// Settings are read and written with the same PeopleSettingsEditDto, so a read, change and
        /// write round trip needs no mapping.
        /// </summary>
        Task<PeopleSettingsEditDto> GetPeopleSettings();

        Task UpdatePeopleSettings(PeopleSettingsEditDto input);

        /// <summary>
        /// Takes and returns PersonEditInput. This contract has no separate person create call.
        /// </summary>
        Task<PersonEditInput> UpdatePerson(PersonEditInput input);

        Task DeletePerson(EntityDto<long> input);

        /// <summary>
        /// Returns PersonDto2, the same type as GetPerson2, so a lookup by identification and a
        /// lookup by id yield the same shape.
        /// </summary>
        Task<PersonDto2> FindPersonByIdentification(FindPersonInput input);

        /// <summary>
        /// External persons are only listed here. There are no edit or delete calls for them in
        /// this contract.
        /// </summary>
        Task<FullPagedResultDto<ExternalPersonListViewDto>> GetExternalPersonForUIList(PersonListInput input);

        Task<PersonDto2> GetPerson2(long id);

        Task<PersonEditDto> GetPersonForEdit(EntityDto<long> input);
        
        Task<PersonViewerDto> GetPersonViewer(long id);
        
        Task RecoverDeletedPerson(EntityDto<long> input);
        
        Task CreatePersonActividad(PersonActividadEditInput input);
        
        Task DeletePersonActividad(EntityDto<long> input);
        
        Task<PersonActividadEditDto> GetPersonActividadForEdit(EntityDto<long> input);
        
        Task<PagedResultDto<PersonActividadDto>> GetPersonActividadForList(PersonActividadListInput input);
        
        Task HardDeletePersonActividad(EntityDto<long?> input);
        
        Task RecoverPersonActividad(EntityDto<long> input);

        Task SetPersonActividadAsPrincipal(EntityDto<long> input);

        /// <summary>
        /// Returns SupplierEditInput, mirroring UpdatePerson.
        /// </summary>
        Task<SupplierEditInput> UpdateSupplier(SupplierEditInput input);

        Task DeleteSupplier(EntityDto<long> input);
        
        Task<SupplierDto> GetSupplier(EntityDto<long> input);

        /// <summary>
        /// The document is keyed by the due diligence process id, not by the supplier id.
        /// </summary>
        Task<FileDto> GetSupplierDueDilligenceDocument(long supplierDueDilligenceProcessId);

        Task<PagedResultDto<SupplierDueDilligenceProcessDto>> GetSupplierDueDilligenceProcessForList(SupplierDueDilligenceProcessListInput input);
        
        Task<SupplierExternalFormDto> GetSupplierExternalFormData(long supplierId);

        Task<SupplierEditDto> GetSupplierForEdit(EntityDto<long> input);

        Task<FullPagedResultDto<SupplierListViewDto>> GetSuppliersForUIList(SupplierListInput input);
        
        Task RecoverDeletedSupplier(EntityDto<long> input);

        Task CreateOrUpdateSupplierBankAccount(SupplierBankAccountEditInput input);

        Task DeleteSupplierBankAccount(EntityDto<long> input);

        /// <summary>
        /// As with identification types, the edit read returns SupplierBankAccountEditInput, the
        /// type CreateOrUpdateSupplierBankAccount accepts.
        /// </summary>
        Task<SupplierBankAccountEditInput> GetSupplierBankAccountForEdit(EntityDto<long> input);

        Task<PagedResultDto<SupplierBankAccountDto>> GetSupplierBankAccountsForList(SupplierBankAccountListInput input);

        Task RecoverSupplierBankAccount(EntityDto<long> input);

        Task CreateOrUpdateSupplierDocument(SupplierDocumentEditInput input);

        Task DeleteSupplierDocument(EntityDto<long> input);

        Task<FileDto> GetSupplierDocumentFileDto(EntityDto<long> input);

        Task<SupplierDocumentEditDto> GetSupplierDocumentForEdit(EntityDto<long> input);

        Task<PagedResultDto<SupplierDocumentDto>> GetSupplierDocumentsForList(SupplierDocumentListInput input);

        Task RecoverSupplierDocument(EntityDto<long> input);
    }
}
