/*
 * Handles a supplier's bank accounts and documents for the current tenant: paged listing,
 * restoring soft-deleted rows, creating, updating, deleting and downloading documents, and loading
 * one document for editing along with the tenant's document types. Each method first resolves the
 * tenant with GetCurrentTenantIdOrCrash and then checks that the target row belongs to it. Access
 * is granted either by the relevant Edit permission or by the supplier's ExternalUserId matching
 * the session user, and a failed check raises the same not-found message as a missing row. Each
 * method that writes stamps the owning supplier's SystemLastModificationTime before calling
 * SaveChangesAsync on the current unit of work.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.EFPlus;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.RiskMatrix;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.People
{
	public partial class PeopleAppService : ComplianceAppServiceBase, IPeopleAppService
	{
		/// <summary>
		/// Either listed permission passes the attribute, and the body then limits callers without
		/// Edit to their own supplier. ShowDeletedItems is compared for equality with IsDeleted, so
		/// true returns only soft-deleted accounts and false returns only live ones, never both.
		/// </summary>
		[HttpPost]
		[AbpAuthorize("People.Permissions.Suppliers.BankAccounts.Edit", "People.Permissions.Suppliers.External")]
		public async Task<PagedResultDto<SupplierBankAccountDto>> GetSupplierBankAccountsForList(SupplierBankAccountListInput input)
		{
			var tenantId = GetCurrentTenantIdOrCrash();
			var dbcntx = await DbContextProvider.GetDbContextAsync();

			List<SupplierBankAccount> bankAccountList;
			// The soft-delete filter stays off for the whole block, covering both the count and
			// the page query, so deleted rows are reachable; this is why the explicit IsDeleted
			// condition is needed.
			using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
			{
				var supplier = await dbcntx.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.SupplierId && x.TenantId == tenantId);
				// A caller without the Edit permission may only see a supplier whose
				// ExternalUserId is their own user id; any other supplier is reported as not
				// found.
				if (supplier == null || (supplier.ExternalUserId != AbpSession.UserId
					&& !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.BankAccounts.Edit")))
				{
					throw new UserFriendlyException(L("Supplier.Msg.NotFound"));
				}
				var additionalQuery = dbcntx.SupplerBankAccounts.AsNoTracking().Include(x => x.Supplier).Where(x => x.SupplierId == supplier.Id && x.IsDeleted == input.ShowDeletedItems);
				var query = additionalQuery
					.WhereIf(input.Filter.IsPresent(),
						x => x.Name.Contains(input.Filter)
						);
				// The count is taken before paging so the result carries the full match total. For
				// example, 23 matches with a page size of 10 yield 10 items and a total of 23.
				var totalCount = await query.CountAsync();
				// Sorting is a dynamic LINQ string from the input, and it is applied before PageBy
				// so the page is cut from the ordered set.
				bankAccountList = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

				return new PagedResultDto<SupplierBankAccountDto>(
					totalCount,
					ObjectMapper.Map<List<SupplierBankAccountDto>>(bankAccountList)
				);
			}
		}

		/// <summary>
		/// Undoes a soft delete by clearing IsDeleted, DeletionTime and DeleterUserId. The filter
		/// is disabled so the repository can find the deleted row at all.
		/// </summary>
		[HttpPost]
		[AbpAuthorize("People.Permissions.Suppliers.BankAccounts.Edit", "People.Permissions.Suppliers.External")]
		public async Task RecoverSupplierBankAccount(EntityDto<long> input)
		{
			var tenantId = GetCurrentTenantIdOrCrash();
			using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
			{
				// The lookup matches on id alone, so the tenant is compared after the row is
				// loaded.
				var account = await _supplierBankAccountRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
				if (account == null || account.TenantId != tenantId)
				{
					throw new UserFriendlyException(L("SupplierDocument.Msg.NotFound"));
				}

				account.IsDeleted = false;
				account.DeletionTime = null;
				account.DeleterUserId = null;

				await _supplierBankAccountRepository.UpdateAsync(account);

				// Ownership is checked through the account's supplier, and that same supplier is
				// then stamped as modified.
				var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == account.SupplierId);
				if (supplier.ExternalUserId != AbpSession.UserId && !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.BankAccounts.Edit"))
				{
					throw new UserFriendlyException(L("SupplierDocument.Msg.NotFound"));
				}
				supplier.SystemLastModificationTime = Clock.Now.Truncate();
				await _supplierRepository.UpdateAsync(supplier);

				await CurrentUnitOfWork.SaveChangesAsync();
			}
		}

		/// <summary>
		/// A present Id updates that document and an absent one inserts a new one. The supplier is
		/// loaded and checked first, so both paths share the same tenant and ownership rule.
		/// </summary>
		[HttpPost]
		[AbpAuthorize("People.Permissions.Suppliers.Documents.Edit", "People.Permissions.Suppliers.External")]
		public async Task CreateOrUpdateSupplierDocument(SupplierDocumentEditInput input)
		{
			var tenantId = GetCurrentTenantIdOrCrash();
			var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == input.SupplierId);
			if (supplier == null || supplier.TenantId != tenantId || (supplier.ExternalUserId != AbpSession.UserId
				&& !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Documents.Edit")))
			{
				throw new UserFriendlyException(L("Supplier.Msg.NotFound"));
			}
			if (input.Id.HasValue)
			{
				var document = await _supplierDocumentRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
				// The update is refused unless the document belongs to the tenant and to the
				// supplier named in the input, which is the supplier that passed the check above.
				if (document == null || document.TenantId != tenantId || document.SupplierId != supplier.Id)
				{
					throw new UserFriendlyException(L("SupplierDocument.Msg.NotFound"));
				}
				document.DocumentTypeId = input.DocumentTypeId;
				document.Estado = input.Estado;
				document.Description = input.Description;
				document.FechaPrometida = input.FechaPrometida;
				document.VigenciaDesde = input.VigenciaDesde;
				document.VigenciaHasta = input.VigenciaHasta;
				document.Almacenamiento = input.Almacenamiento;

				await _supplierDocumentRepository.UpdateAsync(document);
			}
			else
			{
				// A new document takes its tenant from the session rather than from the input.
				await _supplierDocumentRepository.InsertAsync(new SupplierDocument
				{
					TenantId = tenantId,
					SupplierId = input.SupplierId,
					DocumentTypeId = input.DocumentTypeId,
					Estado = input.Estado,
					Description = input.Description,
					FechaPrometida = input.FechaPrometida,
					VigenciaDesde = input.VigenciaDesde,
					VigenciaHasta = input.VigenciaHasta,

					Almacenamiento = input.Almacenamiento
				});
			}
			// Both branches end here, so the supplier's modification time moves on every document
			// change.
			supplier.SystemLastModificationTime = Clock.Now.Truncate();
			await _supplierRepository.UpdateAsync(supplier);
			await CurrentUnitOfWork.SaveChangesAsync();
		}

		/// <summary>
		/// The document is checked against the tenant before deletion. The owning supplier is then
		/// found through the document's SupplierId, and the ownership check and time stamp apply to
		/// that supplier.
		/// </summary>
		[HttpPost]
		[AbpAuthorize("People.Permissions.Suppliers.Documents.Edit", "People.Permissions.Suppliers.External")]
		public async Task DeleteSupplierDocument(EntityDto<long> input)
		{
			var tenantId = GetCurrentTenantIdOrCrash();
			var document = await _supplierDocumentRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
			if (document == null || document.TenantId != tenantId)
			{
				throw new UserFriendlyException(L("SupplierDocument.Msg.NotFound"));
			}
			await _supplierDocumentRepository.DeleteAsync(document);
			var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == document.SupplierId);
			if (supplier.ExternalUserId != AbpSession.UserId && !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Documents.Edit"))
			{
				throw new UserFriendlyException(L("SupplierDocument.Msg.NotFound"));
			}
			supplier.SystemLastModificationTime = Clock.Now.Truncate();
			await _supplierRepository.UpdateAsync(supplier);
			await CurrentUnitOfWork.SaveChangesAsync();
		}

		/// <summary>
		/// The stored binary is loaded with the document in one tenant-filtered query. A missing
		/// document or a document with no binary both give not found. A caller with Edit passes,
		/// and anyone else must be the ExternalUserId of the document's supplier.
		/// </summary>
		[HttpGet]
		[AbpAuthorize("People.Permissions.Suppliers.Documents.Edit", "People.Permissions.Suppliers.External")]
		public async Task<FileDto> GetSupplierDocumentFileDto(EntityDto<long> input)
		{
			var tenantId = GetCurrentTenantIdOrCrash();
			var document = await (await DbContextProvider.GetDbContextAsync()).SupplierDocuments
					.AsNoTracking()
					.Include(p => p.BinaryObject)
					.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

			if (document == null || document.BinaryObject == null || (!await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Documents.Edit")
				&& !await _supplierRepository.GetAll().AnyAsync(x => x.Id == document.SupplierId && x.ExternalUserId == AbpSession.UserId)))
			{
				throw new UserFriendlyException(L("SupplierDocument.Msg.NotFound"));
			}

			// The response is built from the binary object's Description and a generic
			// octet-stream content type.
			var file = new FileDto(document.BinaryObject.Description, "application/octet-stream");

			// The bytes are placed in the temporary file cache under the new FileDto's token, and
			// only the token-bearing FileDto is returned.
			_tempFileCacheManager.SetFile(file.FileToken, document.BinaryObject.Bytes);

			return file;
		}

		/// <summary>
		/// An Id of zero or less means a new document: Item stays null and only the document type
		/// list is filled.
		/// </summary>
		[HttpGet]
		[AbpAuthorize("People.Permissions.Suppliers.Documents.Edit", "People.Permissions.Suppliers.External")]
		public async Task<SupplierDocumentEditDto> GetSupplierDocumentForEdit(EntityDto<long> input)
		{
			SupplierDocumentEditInput dto = null;
			var tenantId = GetCurrentTenantIdOrCrash();
			var dbcntx = await DbContextProvider.GetDbContextAsync();

			if (input.Id > 0)
			{
				var supplierDocument =
						await
								dbcntx.SupplierDocuments.AsNoTracking().FirstOrDefaultAsync(
										x => x.Id == input.Id && x.TenantId == tenantId);
				// Without the Edit permission, the caller must be the ExternalUserId of the
				// document's supplier.
				if (supplierDocument == null || (!await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Documents.Edit")
					&& !await dbcntx.Suppliers.AnyAsync(x => x.Id == supplierDocument.SupplierId && x.ExternalUserId == AbpSession.UserId)))
				{
					throw new UserFriendlyException(L("supplierDocument.Msg.NotFound"));
				}
				dto = ObjectMapper.Map<SupplierDocumentEditInput>(supplierDocument);
			}

			// Document types are the tenant's non-deleted Descriptives in the People.DocumentType
			// partition, ordered by Description.
			var documentTypeList = await dbcntx.Descriptives.AsNoTracking().Where(x => x.PartitionKey == "People.DocumentType" && x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Description).ToListAsync();

			return new SupplierDocumentEditDto
			{
				Item = dto,
				DocumentTypes = ObjectMapper.Map<DescriptiveDto[]>(documentTypeList)
			};
		}

		/// <summary>
		/// Mirrors the bank account listing, with the same ShowDeletedItems equality rule and
		/// ownership check. It filters on Description and loads DocumentType with each row.
		/// </summary>
		[HttpPost]
		[AbpAuthorize("People.Permissions.Suppliers.Documents.Edit", "People.Permissions.Suppliers.External")]
		public async Task<PagedResultDto<SupplierDocumentDto>> GetSupplierDocumentsForList(SupplierDocumentListInput input)
		{
			var tenantId = GetCurrentTenantIdOrCrash();
			var dbcntx = await DbContextProvider.GetDbContextAsync();

			List<SupplierDocument> documentList;
			using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
			{
				var supplier = await dbcntx.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.SupplierId && x.TenantId == tenantId);
				if (supplier == null || (supplier.ExternalUserId != AbpSession.UserId
					&& !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Documents.Edit")))
				{
					throw new UserFriendlyException(L("Supplier.Msg.NotFound"));
				}
				var additionalQuery = dbcntx.SupplierDocuments.AsNoTracking().Include(x => x.Supplier).Include(x => x.DocumentType).Where(x => x.SupplierId == supplier.Id && x.IsDeleted == input.ShowDeletedItems);
				var query = additionalQuery
					.WhereIf(input.Filter.IsPresent(),
						x => x.Description.Contains(input.Filter)
						);
				var totalCount = await query.CountAsync();
				documentList = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

				return new PagedResultDto<SupplierDocumentDto>(
					totalCount,
					ObjectMapper.Map<List<SupplierDocumentDto>>(documentList)
				);
			}
		}

		/// <summary>
		/// Applies the same restore steps as RecoverSupplierBankAccount to a document, and checks
		/// it against the Documents Edit permission.
		/// </summary>
		[HttpPost]
		[AbpAuthorize("People.Permissions.Suppliers.Documents.Edit", "People.Permissions.Suppliers.External")]
		public async Task RecoverSupplierDocument(EntityDto<long> input)
		{
			var tenantId = GetCurrentTenantIdOrCrash();
			using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
			{
				var document = await _supplierDocumentRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
				if (document == null || document.TenantId != tenantId)
				{
					throw new UserFriendlyException(L("SupplierDocument.Msg.NotFound"));
				}

				document.IsDeleted = false;
				document.DeletionTime = null;
				document.DeleterUserId = null;

				await _supplierDocumentRepository.UpdateAsync(document);

				var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == document.SupplierId);
				if (supplier.ExternalUserId != AbpSession.UserId && !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Documents.Edit"))
				{
					throw new UserFriendlyException(L("SupplierDocument.Msg.NotFound"));
				}
				supplier.SystemLastModificationTime = Clock.Now.Truncate();
				await _supplierRepository.UpdateAsync(supplier);

				await CurrentUnitOfWork.SaveChangesAsync();
			}
		}
	}
}
