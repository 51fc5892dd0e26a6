/*
 * Serves the read side of supplier handling: it downloads a stored due-diligence PDF, pages a
 * supplier's due-diligence history, returns the external form to the user linked to a supplier,
 * and assembles the supplier edit screen with its lookup lists. Each method first resolves the
 * current tenant and then gets the EF Core context from DbContextProvider. Reads use AsNoTracking
 * because nothing here is saved back. Most queries filter by tenant themselves, but a few match
 * only by id or parent id after a tenant-checked lookup.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.IO.Extensions;
using Abp.Linq.Extensions;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Extensions;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.People.DueDilligence;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.People
{
    public partial class PeopleAppService : ComplianceAppServiceBase, IPeopleAppService
    {
        [HttpGet]
        [AbpAuthorize("People.Permissions.Suppliers")]
        public async Task<FileDto> GetSupplierDueDilligenceDocument(long supplierDueDilligenceProcessId)
        {
            // The tenant is resolved before any query, so the process lookup below is limited to
            // the caller's tenant.
            int tenantId = this.GetCurrentTenantIdOrCrash();

            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();

            // Including BinaryObject loads the PDF bytes in the same query. Both id and tenant
            // must match, so an id that belongs to another tenant gets the same not-found message.
            SupplierDueDilligenceProcess sddp = await dbcntx.SupplierDueDilligenceProcesses.AsNoTracking()
                .Include(p => p.BinaryObject)
                .FirstOrDefaultAsync(x => x.Id == supplierDueDilligenceProcessId && x.TenantId == tenantId);
            if (sddp == null)
            {
                throw new UserFriendlyException(L("SupplierDueDilligenceProcess.Msg.NotFound"));
            }

            // The supplier and person are read only to build the file name. They are matched by id
            // alone, because the tenant condition was already applied to the process.
            Supplier supp = await dbcntx.Suppliers.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == sddp.SupplierId);

            string slugName = (await dbcntx.People.AsNoTracking().FirstOrDefaultAsync(x => x.Id == supp.PersonId)).Name.ToSlug();

            // The name combines the slugged person name and the process version, so version 3
            // gives "DD-{slug}-3.pdf". The FileToken of this DTO is the cache key used next.
            FileDto fileDto = new($"DD-{slugName}-{sddp.Version}.pdf", "application/pdf");
            // The bytes are parked in the temp file cache under the token. The response carries
            // only the name, MIME type and token, not the content.
            _tempFileCacheManager.SetFile(fileDto.FileToken, sddp.BinaryObject.Bytes);

            return fileDto;
        }

        [HttpPost]
        [AbpAuthorize("People.Permissions.Suppliers.Edit")]
        public async Task<PagedResultDto<SupplierDueDilligenceProcessDto>> GetSupplierDueDilligenceProcessForList(SupplierDueDilligenceProcessListInput input)
        {
            // Stop here of the tenantId is not available.
            int tenantId = this.GetCurrentTenantIdOrCrash();
            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();

            // Rows are limited to the caller's tenant and to the supplier given in the input.
            var query = dbcntx.SupplierDueDilligenceProcesses
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.SupplierId == input.SupplierId);

            // The count is taken before paging, so the total covers every matching row and not
            // just one page.
            var totalCount = await query.CountAsync();

            // Ordering by Id descending puts the highest ids first and gives PageBy a stable
            // order. With 25 rows and a skip of 20 with a page size of 10, this returns 5 rows
            // while the total is still 25.
            List<SupplierDueDilligenceProcess> datalst = await query
                .OrderByDescending(x => x.Id)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<SupplierDueDilligenceProcessDto>(totalCount, ObjectMapper.Map<List<SupplierDueDilligenceProcessDto>>(datalst));
        }

        [HttpGet]
        [AbpAuthorize("People.Permissions.Suppliers.External")]
        public async Task<SupplierExternalFormDto> GetSupplierExternalFormData(long supplierId)
        {
            int tenantId = this.GetCurrentTenantIdOrCrash();

            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();

            // This is nullable and is compared directly with ExternalUserId below.
            long? userId = AbpSession.UserId;

            Supplier supplier = await dbcntx.Suppliers.AsNoTracking()
                .Include(x => x.Person).ThenInclude(x => x.IdentificationType)
                .FirstOrDefaultAsync(x => x.Id == supplierId && x.TenantId == tenantId);

            // Only the user recorded as the supplier's ExternalUserId gets data. A missing
            // supplier or any other caller falls through to an empty DTO rather than an error.
            if (supplier != null && supplier.ExternalUserId == userId)
            {
                if (supplier.CurrentDueDilligenceProcessId > 0)
                {
                    var dueDilligenceProcess = await dbcntx.DueDillegenceProcesses.AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == supplier.CurrentDueDilligenceProcessId);

                    // The process must be Connected, and its expiration must be either unset or
                    // later than today's date. Clock.Now.Date is midnight, so an expiration stored
                    // as today at 00:00 fails the strict comparison.
                    if (dueDilligenceProcess != null &&
                        dueDilligenceProcess.CurrentState == DueDilligenceProcessState.Connected
                        && (dueDilligenceProcess.CurrentStateExpiration == null
                        || dueDilligenceProcess.CurrentStateExpiration.Value > Clock.Now.Date))
                    {
                        return new SupplierExternalFormDto
                        {
                            Supplier = ObjectMapper.Map<SupplierDto>(supplier),
                            CurrentDueDilligenceProcess = ObjectMapper.Map<DueDilligenceProcessDto>(dueDilligenceProcess),
                        };

                    }
                }
            }

            // Every rejected case ends here with null Supplier and null process, so callers must
            // check those fields.
            return new SupplierExternalFormDto();
        }

        [HttpGet]
        [AbpAuthorize("People.Permissions.Suppliers.Edit", "People.Permissions.Suppliers.External")]
        public async Task<SupplierEditDto> GetSupplierForEdit(EntityDto<long> input)
        {
            // These stay null when no existing supplier is loaded and are returned as null in the
            // result.
            SupplierEditInput dto = null;
            DueDilligenceProcessDto ddpdto = null;
            SucursalDto[] sucursales = null;

            int tenantId = this.GetCurrentTenantIdOrCrash();

            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();

            // An Id of zero or less means a new supplier, so only the lookup lists are loaded.
            if (input.Id > 0)
            {
                Supplier supplier = await dbcntx.Suppliers.AsNoTracking()
                    .Include(x => x.Person)
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

                // Holders of the Edit permission may open any supplier of the tenant. A caller
                // with only the External permission must be the supplier's linked user. A foreign
                // supplier and a missing one give the same message.
                if (supplier == null || (supplier.ExternalUserId != AbpSession.UserId
                    && !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Edit")))
                {
                    throw new UserFriendlyException(L("Supplier.Msg.NotFound"));
                }

                dto = ObjectMapper.Map<SupplierEditInput>(supplier);
                // The dynamic form values are rebuilt from the supplier's serialized data under
                // the "People.Supplier" form key.
                dto.DynFormData = await _dynamicFormHelpers.LoadDynamicFormDataAsync(tenantId, "People.Supplier", supplier.SerializedDynFormData);

                // Unlike the external form, the current process is returned whatever its state or
                // expiration.
                if (supplier.CurrentDueDilligenceProcessId > 0)
                {
                    var dueDilligenceProcess = await dbcntx.DueDillegenceProcesses.AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == supplier.CurrentDueDilligenceProcessId);

                    if (dueDilligenceProcess != null)
                    {
                        ddpdto = ObjectMapper.Map<DueDilligenceProcessDto>(dueDilligenceProcess);
                    }
                }
            }

            //tiposidentificacion
            List<IdentificationType> identificationypes = await dbcntx.IdentificationTypes
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.IsDeleted == false)
                .OrderBy("Name")
                .ToListAsync();

            //Empresas
            List<Empresa> empresas = await dbcntx.Empresas
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.IsDeleted == false)
                .OrderBy(x => x.Name)
                .ToListAsync();

            // Branches are loaded only for an existing supplier with a transport company set;
            // otherwise Sucursales is returned null. This query filters by company and deletion
            // flag, not by tenant.
            if (dto != null)
            {
                if (dto.EmpresaTransId.HasValue)
                {
                    //Sucursales
                    List<Sucursal> sucusales = await dbcntx.Sucursales
                        .AsNoTracking()
                        .Where(x => x.EmpresaId == dto.EmpresaTransId && x.IsDeleted == false)
                        .OrderBy(x => x.Name)
                        .ToListAsync();

                    sucursales = ObjectMapper.Map<SucursalDto[]>(sucusales);
                }
            }

            //Formas Juridicas
            List<Descriptive> formasJuridicas = await dbcntx.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.FormaJuridica" &&
                    x.TenantId == tenantId && x.IsDeleted == false)
                .OrderBy(x => x.Description)
                .ToListAsync();

            //Actividades
            List<Descriptive> actividades = await dbcntx.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.Actividad" &&
                    x.TenantId == tenantId && x.IsDeleted == false)
                .OrderBy(x => x.Description)
                .ToListAsync();

            //Tipos Condiciones Fiscales
            List<Descriptive> condicionesFiscales = await dbcntx.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.CondicionFiscal" &&
                    x.TenantId == tenantId && x.IsDeleted == false)
                .OrderBy(x => x.Description)
                .ToListAsync();

            // All four descriptive lists come from one table and are told apart by PartitionKey.
            // Each is limited to the tenant, skips deleted rows and is sorted by Description.
            List<Descriptive> tiposSujetoObligado = await dbcntx.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.TipoSujetoObligado" &&
                        x.TenantId == tenantId && x.IsDeleted == false)
                .OrderBy(x => x.Description)
                .ToListAsync();

            // When creating a new supplier, Item and CurrentDueDilligenceProcess are null, while
            // the lookup arrays are always filled.
            SupplierEditDto clientEditDto = new()
            {
                Item = dto,
                CurrentDueDilligenceProcess = ddpdto,
                IdentificationTypes = ObjectMapper.Map<IdentificationTypeDto[]>(identificationypes),
                Empresas = ObjectMapper.Map<EmpresaDto[]>(empresas),
                Sucursales = sucursales,
                FormasJuridicas = ObjectMapper.Map<DescriptiveDto[]>(formasJuridicas),
                Actividades = ObjectMapper.Map<DescriptiveDto[]>(actividades),
                CondicionesFiscales = ObjectMapper.Map<DescriptiveDto[]>(condicionesFiscales),
                TiposSujetoObligado = ObjectMapper.Map<DescriptiveDto[]>(tiposSujetoObligado)
            };

            return clientEditDto;
        }
    }
}
