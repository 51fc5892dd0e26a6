/*
 * Both upload actions follow one path. They load the owner within the session's tenant and, when
 * an id is given, the document it must own. Next they store the new file, copy the form fields
 * onto the document and mark the owner as modified. They save, and only then delete the file the
 * document pointed at before. SaveFileAsync holds the shared empty-file and size checks. LPeople
 * supplies messages from the People localization source.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Abp.AspNetCore.Mvc.Authorization;
using Abp.Domain.Repositories;
using Abp.IO.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.Web.Controllers
{
    /// <summary>
    /// Uploads the file of a customer's or a supplier's document (form fields of the document's
    /// edit input plus the file): the file is stored as a binary object and the document, new or
    /// existing, points at it. The app services list the documents and hand the file back
    /// (GetCustomerDocumentFileDto, GetSupplierDocumentFileDto).
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class PeopleController : ComplianceControllerBase
    {
        /// <summary>
        /// 1048576 * 100 = 104,857,600 bytes. DisableRequestSizeLimit lifts the server's cap on
        /// both actions, so this check in SaveFileAsync is the limit that applies.
        /// </summary>
        private const int MaxFileLength = 1048576 * 100; // 100 MB

        private readonly IBinaryObjectManager _binaryObjectManager;
        private readonly IRepository<Customer, long> _customerRepository;
        private readonly IRepository<CustomerDocument, long> _customerDocumentRepository;
        private readonly IRepository<Supplier, long> _supplierRepository;
        private readonly IRepository<SupplierDocument, long> _supplierDocumentRepository;

        public PeopleController(
            IBinaryObjectManager binaryObjectManager,
            IRepository<Customer, long> customerRepository,
            IRepository<CustomerDocument, long> customerDocumentRepository,
            IRepository<Supplier, long> supplierRepository,
            IRepository<SupplierDocument, long> supplierDocumentRepository)
        {
            _binaryObjectManager = binaryObjectManager;
            _customerRepository = customerRepository;
            _customerDocumentRepository = customerDocumentRepository;
            _supplierRepository = supplierRepository;
            _supplierDocumentRepository = supplierDocumentRepository;
        }

        [HttpPost]
        [DisableRequestSizeLimit]
        [AbpMvcAuthorize("People.Permissions.Customers.Documents.Edit")]
        public async Task<JsonResult> UploadCustomerDocument([FromForm] CustomerDocumentEditInput input, [FromForm] IFormFile file)
        {
            // GetTenantId throws when the session has no tenant. Every lookup below filters by
            // this id, so ids from another tenant come back as not found.
            var tenantId = AbpSession.GetTenantId();
            var customer = await _customerRepository.FirstOrDefaultAsync(x => x.Id == input.CustomerId && x.TenantId == tenantId);
            if (customer == null)
            {
                throw new UserFriendlyException(LPeople("Customer.Msg.NotFound"));
            }

            // A null document means a new one will be inserted. An id that is not one of this
            // customer's documents fails instead of creating a new row.
            CustomerDocument document = null;
            if (input.Id.HasValue)
            {
                document = await _customerDocumentRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId && x.CustomerId == customer.Id);
                if (document == null)
                {
                    throw new UserFriendlyException(LPeople("CustomerDocument.Msg.NotFound"));
                }
            }

            // The file is stored before the document changes, so validation errors from
            // SaveFileAsync leave everything as it was.
            var binaryObject = await SaveFileAsync(tenantId, file);
            // This is read before BinaryObjectId is overwritten; it is null for a new document or
            // one that had no file.
            var replaced = document?.BinaryObjectId;
            if (document == null)
            {
                document = new CustomerDocument { TenantId = tenantId, CustomerId = customer.Id };
            }

            document.DocumentTypeId = input.DocumentTypeId;
            document.Estado = input.Estado;
            document.Description = input.Description;
            document.FechaPrometida = input.FechaPrometida;
            document.VigenciaDesde = input.VigenciaDesde;
            document.VigenciaHasta = input.VigenciaHasta;
            document.Almacenamiento = input.Almacenamiento;
            document.BinaryObjectId = binaryObject.Id;
            // This inserts when the new document still has its default Id and updates otherwise.
            await _customerDocumentRepository.InsertOrUpdateAsync(document);

            customer.SystemLastModificationTime = Clock.Now.Truncate();
            await _customerRepository.UpdateAsync(customer);
            // Saving here gives a new document its Id for the response, and commits before the old
            // file is deleted, so the document never points at a removed object.
            await CurrentUnitOfWork.SaveChangesAsync();

            if (replaced.HasValue)
            {
                await _binaryObjectManager.DeleteAsync(replaced.Value);
            }

            return Json(new { id = document.Id, binaryObjectId = binaryObject.Id });
        }

        [HttpPost]
        [DisableRequestSizeLimit]
        [AbpMvcAuthorize("People.Permissions.Suppliers.Documents.Edit", "People.Permissions.Suppliers.External")]
        public async Task<JsonResult> UploadSupplierDocument([FromForm] SupplierDocumentEditInput input, [FromForm] IFormFile file)
        {
            var tenantId = AbpSession.GetTenantId();
            var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == input.SupplierId && x.TenantId == tenantId);
            // The action attribute lets in either permission. This check lets through the
            // supplier's own external user or anyone with the documents edit permission. Any other
            // supplier is reported as not found.
            if (supplier == null || (supplier.ExternalUserId != AbpSession.UserId
                && !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Documents.Edit")))
            {
                throw new UserFriendlyException(LPeople("Supplier.Msg.NotFound"));
            }

            SupplierDocument document = null;
            if (input.Id.HasValue)
            {
                document = await _supplierDocumentRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId && x.SupplierId == supplier.Id);
                if (document == null)
                {
                    throw new UserFriendlyException(LPeople("SupplierDocument.Msg.NotFound"));
                }
            }

            // From here on the flow is the same as in UploadCustomerDocument.
            var binaryObject = await SaveFileAsync(tenantId, file);
            var replaced = document?.BinaryObjectId;
            if (document == null)
            {
                document = new SupplierDocument { TenantId = tenantId, SupplierId = supplier.Id };
            }

            document.DocumentTypeId = input.DocumentTypeId;
            document.Estado = input.Estado;
            document.Description = input.Description;
            document.FechaPrometida = input.FechaPrometida;
            document.VigenciaDesde = input.VigenciaDesde;
            document.VigenciaHasta = input.VigenciaHasta;
            document.Almacenamiento = input.Almacenamiento;
            document.BinaryObjectId = binaryObject.Id;
            await _supplierDocumentRepository.InsertOrUpdateAsync(document);

            supplier.SystemLastModificationTime = Clock.Now.Truncate();
            await _supplierRepository.UpdateAsync(supplier);
            await CurrentUnitOfWork.SaveChangesAsync();

            if (replaced.HasValue)
            {
                await _binaryObjectManager.DeleteAsync(replaced.Value);
            }

            return Json(new { id = document.Id, binaryObjectId = binaryObject.Id });
        }

        /// <summary>
        /// Unlike L, which uses the controller's source, this reads messages from the People
        /// localization source.
        /// </summary>
        private string LPeople(string name)
        {
            return LocalizationManager.GetSource("People").GetString(name);
        }

        private async Task<BinaryObject> SaveFileAsync(int tenantId, IFormFile file)
        {
            // A missing or zero-byte upload is rejected before anything is stored.
            if (file == null || file.Length == 0)
            {
                throw new UserFriendlyException(L("File_Empty_Error"));
            }

            if (file.Length > MaxFileLength)
            {
                throw new UserFriendlyException(L("File_SizeLimit_Error"));
            }

            byte[] bytes;
            using (Stream stream = file.OpenReadStream())
            {
                // The whole file, up to 100 MB, is read into memory.
                bytes = stream.GetAllBytes();
            }

            // The binary object is stored under the session's tenant and keeps the uploaded file
            // name.
            var binaryObject = new BinaryObject(tenantId, bytes, file.FileName);
            await _binaryObjectManager.SaveAsync(binaryObject);
            return binaryObject;
        }
    }
}
