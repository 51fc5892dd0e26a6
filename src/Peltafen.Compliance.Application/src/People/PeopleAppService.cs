/*
 * Customer-side operations of the tenant's people service: creating a KYC record, deleting a
 * customer and reading one customer. Every customer method first resolves the current tenant and
 * looks the customer up by id together with that tenant, so an id from another tenant is treated
 * as not found. CreateCustomerKyc does the most work. It loads the customer and its related data
 * untracked, assembles a document model, renders and stores a PDF, inserts a versioned CustomerKyc
 * row pointing at the stored file, then reloads the customer tracked to write the new expiration
 * and saves both changes together. The private helpers read boolean tenant settings and pick the
 * dynamic form configuration that matches the calling method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Configuration;
using Abp.Domain.Repositories;
using Abp.Events.Bus;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using NPOI.XSSF.UserModel;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.People.Structures;
using Peltafen.Compliance.RiskMatrix;
using Peltafen.Compliance.RiskMatrix.Operational;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Timing;
using Peltafen.Compliance.Users;

namespace Peltafen.Compliance.People
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("People.Permissions", "People.Permissions.Suppliers.External")]
    public partial class PeopleAppService : ComplianceAppServiceBase, IPeopleAppService
    {
        private readonly IWebHostEnvironment _hostingEnvironment;
        private readonly ITimeZoneService _timeZoneService;
        private readonly IBinaryObjectManager _binaryObjectManager;
        private readonly ITempFileCacheManager _tempFileCacheManager;
        private readonly DynamicFormHelpers _dynamicFormHelpers;
        private readonly RiskAssessmentJobLauncher _riskAssessmentJobLauncher;
        /// <summary>
        /// The shown writes go through these repositories, while the untracked multi-table reads in
        /// CreateCustomerKyc and GetCustomer query the DbContext directly.
        /// </summary>
        private readonly IRepository<IdentificationType, long> _identificationTypeRepository;
        private readonly IRepository<Person, long> _personRepository;
        private readonly IRepository<Domicilio, long> _domicilioRepository;
        private readonly IRepository<PersonActividad, long> _personActividadRepository;
        private readonly IRepository<Customer, long> _customerRepository;
        private readonly IRepository<CustomerDocument, long> _customerDocumentRepository;
        private readonly IRepository<CustomerKyc, long> _customerKycRepository;
        private readonly IRepository<Supplier, long> _supplierRepository;
        private readonly IRepository<SupplierBankAccount, long> _supplierBankAccountRepository;
        private readonly IRepository<SupplierDocument, long> _supplierDocumentRepository;
        private readonly IRepository<MatrixConfiguration, long> _matrixConfigurationRepository;
        private readonly IRepository<UserRequestHistory,long> _userRequestHistoryRepository;
        private readonly IFormDataEncoderServices _formDataEncoderServices;
        private readonly ICMSender _cmSender;

        public PeopleAppService(
            IWebHostEnvironment hostingEnvironment,
            ITimeZoneService timeZoneService,
            IBinaryObjectManager binaryObjectManager,
            ITempFileCacheManager tempFileCacheManager,
            DynamicFormHelpers dynamicFormHelpers,
            RiskAssessmentJobLauncher riskAssessmentJobLauncher,
            IRepository<IdentificationType, long> identificationTypeRepository,
            IRepository<Person, long> personRepository,
            IRepository<Domicilio, long> domicilioRepository,
            IRepository<PersonActividad,long> personActividadRepository,
            IRepository<Customer, long> customerRepository,
            IRepository<CustomerDocument, long> custmerDocumentRepository,
            IRepository<CustomerKyc, long> customerKycRepository,
            IRepository<Supplier, long> supplierRepository,
            IRepository<SupplierBankAccount, long> supplieBankAccountRepository,
            IRepository<SupplierDocument, long> supplierDocumentRepository,
            IRepository<MatrixConfiguration, long> matrixConfigurationRepository,
            IRepository<UserRequestHistory, long> userRequestHistoryRepository,
            IFormDataEncoderServices formDataEncoderServices,
            ICMSender cmSender
            )
        {
            // Makes the L(...) calls below, such as L("Customer.Msg.NotFound"), resolve their keys
            // against the People localization source.
            LocalizationSourceName = "People";
            // Starts as the no-op NullEventBus, so the property holds a usable bus unless
            // something assigns another through its public setter.
            EventBus = NullEventBus.Instance;
            _hostingEnvironment = hostingEnvironment;
            _timeZoneService = timeZoneService;
            _binaryObjectManager = binaryObjectManager;
            _tempFileCacheManager = tempFileCacheManager;
            _dynamicFormHelpers = dynamicFormHelpers;
            _riskAssessmentJobLauncher = riskAssessmentJobLauncher;
            _identificationTypeRepository = identificationTypeRepository;
            _personRepository = personRepository;
            _domicilioRepository = domicilioRepository;
            _personActividadRepository = personActividadRepository;
            _customerRepository = customerRepository;
            _customerDocumentRepository = custmerDocumentRepository;
            _customerKycRepository = customerKycRepository;
            _supplierRepository = supplierRepository;
            _supplierBankAccountRepository = supplieBankAccountRepository;
            _supplierDocumentRepository = supplierDocumentRepository;
            _matrixConfigurationRepository = matrixConfigurationRepository;
            _userRequestHistoryRepository = userRequestHistoryRepository;
            _formDataEncoderServices = formDataEncoderServices;
            _cmSender = cmSender;
        }

        public IEventBus EventBus { get; set; }

        private async Task<bool> GetBooleanSettingAsync(string name, int tenantId)
        {
            // A missing setting becomes "" and fails to parse, as does any text other than
            // true/false, so both give false: "True" gives true, "yes" and null give false.
            bool.TryParse(await SettingManager.GetSettingValueForTenantAsync(name, tenantId) ?? "", out var value);
            return value;
        }

        /// <summary>
        /// The same for the current tenant.
        /// </summary>
        private Task<bool> GetBooleanSettingAsync(string name)
        {
            return GetBooleanSettingAsync(name, GetCurrentTenantIdOrCrash());
        }

        /// <summary>
        /// The dynamic form the calling method's entity fills in (UpdateCustomer: "People.Customer",
        /// UpdateSupplier: "People.Supplier"): the current tenant's latest version of it.
        /// </summary>
        private long GetModuleSettingId([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            // CallerMemberName fills in the caller's name at compile time, and only UpdateSupplier
            // selects the supplier form; any other caller falls back to "People.Customer".
            var entityName = caller == nameof(UpdateSupplier) ? "People.Supplier" : "People.Customer";
            // Only the configuration's Id is returned; when no configuration exists for the
            // tenant, the null result becomes the EntityNotFound user message.
            return _dynamicFormHelpers.GetConfiguration(GetCurrentTenantIdOrCrash(), entityName)?.Id
                ?? throw new UserFriendlyException(L("EntityNotFound"));
        }

        #region Customers

        /// <summary>
        /// Builds a KYC PDF for a customer of the current tenant and saves it, adds a new KYC
        /// version that points at the PDF, and moves the customer's KYC expiration to
        /// input.Expiration, then returns the new KYC id.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Customers.Kyc.Edit")]
        public async Task<long> CreateCustomerKyc(CustomerKycEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var dbcntx = await DbContextProvider.GetDbContextAsync();
            // Loaded untracked with every navigation the PDF mapping reads; the tenant condition
            // stops a customer id from another tenant being found.
            var customer = await dbcntx.Customers.AsNoTracking()
                .Include(x => x.Person)
                .Include(x => x.Person.IdentificationType)
                .Include(x => x.Person.EmpresaTrans)
                .Include(x => x.Person.SucursalTrans)
                .Include(x => x.Ocupacion)
                .Include(x => x.Actividad)
                .Include(x => x.CondicionFiscal)
                .Include(x => x.CondicionLaboral)
                .Include(x => x.Nacionalidad)
                .Include(x => x.OficialCuentaUser)
                .Include(x => x.Sexo)
                .Include(x => x.TipoSujetoObligado)
                .FirstOrDefaultAsync(x => x.Id == input.CustomerId && x.TenantId == tenantId);

            if (customer == null)
            {
                throw new UserFriendlyException(L("Customer.Msg.NotFound"));
            }

            var model = new CustomerKycDocModel()
            {
                 Customer = ObjectMapper.Map<CustomerDto>(customer),
                 Comments = input.Comments
            };
            // The DTO gets the new expiration here so the PDF already shows it, even though the
            // database row is updated only further down.
            model.Customer.VencimientoKYC = input.Expiration;
            // The customer's dynamic form answers are rendered from its serialized data against
            // the tenant's "People.Customer" form.
            model.CustomerDynamicFormView = await _dynamicFormHelpers.CreateViewAsync(tenantId, "People.Customer", customer.SerializedDynFormData);
            // Soft-deleted documents are filtered out explicitly, and DocumentType is included for
            // the mapping.
            var custDocuments = await dbcntx.CustomerDocuments.AsNoTracking()
                .Include(p => p.DocumentType)
                .Where(x => x.CustomerId == customer.Id &&
                !x.IsDeleted).ToListAsync();
            model.Documents = ObjectMapper.Map<List<CustomerDocumentDto>>(custDocuments);

            // Addresses belong to the person rather than the customer, so they are matched on
            // customer.Person.Id.
            var domicilios = await dbcntx.Domicilios.AsNoTracking()
                .Include(p => p.Pais)
                .Include(p => p.Provincia)
                .Where(x => x.PersonId == customer.Person.Id &&
                !x.IsDeleted).ToListAsync();
            model.Domicilios = ObjectMapper.Map<List<DomicilioDto>>(domicilios);

            // The corporate structure is queried and mapped only when PersonType is
            // PersonaJuridica; for other customers model.CorporateStructure is not set.
            if (customer.Person.PersonType == PersonType.PersonaJuridica)
            {
                var corporateStructure = await dbcntx.CorporateStructure.AsNoTracking()
                    .Include(x => x.RelatedPerson)
                    .Include(x => x.RelatedPerson.IdentificationType)
                    .Include(x => x.TipoNomina)
                    .Where(x => x.PersonaJuridicaId == customer.Person.Id &&
                    !x.IsDeleted).ToListAsync();
                model.CorporateStructure = ObjectMapper.Map<List<CorporateStructureDto>>(corporateStructure);
            }

            // The previous KYC is the one with the highest Id, not the highest Version. If that
            // row has Version 2, the new row gets 3, and with no earlier row it gets 1.
            var last = await dbcntx.CustomerKyc.AsNoTracking()
                        .Where(x => x.TenantId == tenantId &&
                        x.CustomerId == customer.Id)
                        .OrderByDescending(x => x.Id).FirstOrDefaultAsync();

            var logoPath = Path.Combine(_hostingEnvironment.WebRootPath, "Common", "Images", "peltafen-group.jpg");
            // The tenant's default user-scope time zone is passed to the builder along with the
            // logo path.
            var timezone = await _timeZoneService.GetDefaultTimezoneAsync(SettingScopes.User, tenantId);
            var doc = new CustomerKycDocBuilder(LocalizationManager, logoPath, timezone);
            // For customer 42 the name is "KYC-42-" followed by the expiration as year-month-day
            // and ".pdf", so two KYCs with the same expiration share a file name.
            var fileName = $"KYC-{customer.Id}-{input.Expiration:yyyy-MM-dd}.pdf";
            var bo = new BinaryObject(tenantId, doc.BuildDocument(model), fileName);

            // The PDF is stored before the KYC row is built, because that row refers to it through
            // bo.Id.
            await _binaryObjectManager.SaveAsync(bo);

            var kyc = new CustomerKyc()
            {
                TenantId = tenantId,
                CustomerId = input.CustomerId,
                Version = last == null ? 1 : last.Version + 1,
                Expiration = input.Expiration,
                Comments = input.Comments,
                BinaryObjectId = bo.Id
            };
            await _customerKycRepository.InsertAsync(kyc);

            // The customer loaded above is untracked, so it is fetched again through the
            // repository to get an entity whose change to VencimientoKYC can be saved.
            customer = await _customerRepository.FirstOrDefaultAsync(x => x.Id == customer.Id);
            customer.VencimientoKYC = input.Expiration;
            await _customerRepository.UpdateAsync(customer);

            // Flushes the KYC insert and the customer update together, which also fills in kyc.Id
            // before it is returned.
            await CurrentUnitOfWork.SaveChangesAsync();

            return kyc.Id;
        }
        
        /// <summary>
        /// Removes the customer of the current tenant and, unless a supplier still uses it, its
        /// person record; an id from another tenant gives the not-found message.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Customers.Edit")]
        public async Task DeleteCustomer(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var customer = await _customerRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (customer == null)
            {
                throw new UserFriendlyException(L("Customer.Msg.NotFound"));
            }

            var p = await _personRepository.FirstOrDefaultAsync(x => x.Id == customer.PersonId);
            // The person record is shared with suppliers. It is removed only when no supplier row
            // has the same PersonId; otherwise only the customer goes.
            if (p != null && !await _supplierRepository.GetAll().AnyAsync(x => x.PersonId == customer.PersonId))
            {
                await _personRepository.DeleteAsync(p);
            }
            // The customer is deleted even when its person row is missing or kept for a supplier.
            await _customerRepository.DeleteAsync(customer);
        }

        /// <summary>
        /// Returns the current tenant's customer with only Person and IdentificationType loaded;
        /// other navigation data on the DTO is not fetched here, unlike in CreateCustomerKyc.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("People.Permissions")]
        public async Task<CustomerDto> GetCustomer(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var dbcntx = await DbContextProvider.GetDbContextAsync();
            var customer = await dbcntx.Customers.AsNoTracking()
                .Include(x => x.Person)
                .Include(x => x.Person.IdentificationType)
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (customer == null)
            {
                throw new UserFriendlyException(L("Customer.Msg.NotFound"));
            }
            return ObjectMapper.Map<CustomerDto>(customer);
        }
        #endregion
    }
}
