/*
 * Adds three read-only endpoints to the partial PeopleAppService, each of which first takes the
 * tenant id from GetCurrentTenantIdOrCrash and then queries a DbContext obtained from
 * DbContextProvider without change tracking. GetCustomerForEdit optionally loads one customer and
 * gathers every lookup list an edit form needs into a single CustomerEditDto. GetCustomerForPerson
 * returns the customer linked to a person, with several related entities attached.
 * GetCustomerKycDocument reads a stored KYC document's bytes, places them in the temp file cache
 * and returns a FileDto whose token is the cache key, with a PDF file name built from the person
 * and the KYC record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.People
{
    public partial class PeopleAppService: ComplianceAppServiceBase,
        IPeopleAppService
    {
        /// <summary>
        /// Serves both new and existing customers: with an Id of 0 the returned Item and Sucursales
        /// are null while all lookup lists are still filled.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("People.Permissions")]
        public async Task<CustomerEditDto> GetCustomerForEdit(EntityDto<long> input)
        {
            // Stays null unless a customer with a positive Id is found; the later Sucursales
            // branch depends on this.
            CustomerDto customerDto = null;
            // Remains null, not empty, when there is no customer or the customer has no
            // EmpresaTransId.
            SucursalDto[] sucursales = null;
            int tenantId = GetCurrentTenantIdOrCrash();

            var dbContext = await DbContextProvider.GetDbContextAsync();

            // Ids of zero or below mean a new customer, so no record is read.
            if (input.Id > 0)
            {
                // The tenant check makes an Id belonging to another tenant behave like a missing
                // one; Person is included because customerDto.Person is read further down.
                Customer customer = await dbContext.Customers
                    .AsNoTracking()
                    .Include(x => x.Person)
                    .FirstOrDefaultAsync(x =>
                        x.Id == input.Id && x.TenantId == tenantId);
                // A positive Id with no match is an error rather than a fallback to an empty form.
                if (customer == null)
                    throw new UserFriendlyException(L("Customer.Msg.NotFound"));

                customerDto = ObjectMapper.Map<CustomerDto>(customer);
                // The customer's stored serialized string is expanded into form data under the
                // "People.Customer" form key, using the same tenant id.
                customerDto.DynFormData = await _dynamicFormHelpers.LoadDynamicFormDataAsync(
                    tenantId, "People.Customer", customer.SerializedDynFormData);
            }

            // This OrderBy takes a string through System.Linq.Dynamic.Core, so "Name" is resolved
            // on IdentificationType at runtime, not at compile time; Person is only used for the
            // member name.
            List<IdentificationType> identificationypes = await dbContext.IdentificationTypes
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(nameof(Person.Name))
                .ToListAsync();

            // Companies are limited to the tenant and to rows not marked deleted, sorted by name.
            List<Empresa> empresas = await dbContext.Empresas
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            // Branch locations are only relevant when editing a customer, so new customers skip
            // this query.
            if (customerDto != null )
            {
                // Only the branches of the customer's EmpresaTransId company are loaded; this
                // query filters by company and deletion flag, not by tenant.
                if (customerDto.Person.EmpresaTransId.HasValue )
                {
                    var result = await dbContext.Sucursales
                        .AsNoTracking()
                        .Where(x => x.EmpresaId == customerDto.Person.EmpresaTransId && !x.IsDeleted)
                        .OrderBy(x => x.Name)
                        .ToListAsync();

                    // Mapped here, so the return block below passes Sucursales through without
                    // another mapping.
                    sucursales = ObjectMapper.Map<SucursalDto[]>(result);
                }
            }

            //countries
            List<Parameterization.Geo.Country> countries = await dbContext.Countries
                .AsNoTracking()
                .Where(x => !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToListAsync();

            // All Descriptive lists come from one table split by PartitionKey; each query below
            // repeats the same tenant and deletion filter with a different key and sorts by
            // Description.
            List<Descriptive> sexos = await dbContext.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.Sexo"
                    && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            // Unlike the countries list above, which ignores tenant, Paises is restricted to the
            // current tenant.
            List<Pais> paises = await dbContext.Paises
               .AsNoTracking()
               .Where(x => x.TenantId == tenantId && !x.IsDeleted)
               .OrderBy(x => x.Name)
               .ToListAsync();

            List<Descriptive> estadosCiviles = await dbContext.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.EstadoCivil"
                    && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            List<Descriptive> ocupaciones = await dbContext.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.Ocupacion"
                    && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            List<Descriptive> condicionesLaborales = await dbContext.Descriptives
                  .AsNoTracking()
                    .Where(x => x.PartitionKey == "People.CondicionLaboral"
                    && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            List<Descriptive> formasJuridicas = await dbContext.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.FormaJuridica"
                    && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            List<Descriptive> tiposSujetoObigado = await dbContext.Descriptives
               .AsNoTracking()
               .Where(x => x.PartitionKey == "People.TipoSujetoObligado"
                   && x.TenantId == tenantId && !x.IsDeleted)
               .OrderBy(x => x.Description)
               .ToListAsync();

            List<Descriptive> actividades = await dbContext.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.Actividad"
                    && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            List<Descriptive> condicionesFiscales = await dbContext.Descriptives
               .AsNoTracking()
                 .Where(x => x.PartitionKey == "People.CondicionFiscal"
                    && x.TenantId == tenantId && !x.IsDeleted)
               .OrderBy(x => x.Description)
               .ToListAsync();

            List<Descriptive> canalesOperacion = await dbContext.Descriptives
              .AsNoTracking()
                .Where(x => x.PartitionKey == "People.CanalOperacion"
                    && x.TenantId == tenantId && !x.IsDeleted)
              .OrderBy(x => x.Description)
              .ToListAsync();

            List<Descriptive> perfilesInversor = await dbContext.Descriptives
              .AsNoTracking()
              .Where(x => x.PartitionKey == "People.PerfilInversor"
                  && x.TenantId == tenantId && !x.IsDeleted)
              .OrderBy(x => x.Description)
              .ToListAsync();

            // users
            User[] users = await (from user in dbContext.Users.AsNoTracking()
                                  where user.TenantId == tenantId
                                      && !user.IsDeleted
                                  orderby user.Name, user.Surname
                                  select user)
                .ToArrayAsync();

            // Each entity list is converted to its DTO array here; Item may be null for a new
            // customer.
            return new CustomerEditDto
            {
                Item = customerDto,
                IdentificationTypes = ObjectMapper.Map<IdentificationTypeDto[]>(identificationypes),
                Empresas = ObjectMapper.Map<EmpresaDto[]>(empresas),
                Sucursales = sucursales,
                Countries = ObjectMapper.Map<Parameterization.Dto.Geo.CountryDto[]>(countries),
                Sexos = ObjectMapper.Map<DescriptiveDto[]>(sexos),
                Paises = ObjectMapper.Map<PaisDto[]>(paises),
                EstadosCiviles = ObjectMapper.Map<DescriptiveDto[]>(estadosCiviles),
                Ocupaciones = ObjectMapper.Map<DescriptiveDto[]>(ocupaciones),
                CondicionesLaborales = ObjectMapper.Map<DescriptiveDto[]>(condicionesLaborales),
                FormasJuridicas = ObjectMapper.Map<DescriptiveDto[]>(formasJuridicas),
                TiposSujetoObligado = ObjectMapper.Map<DescriptiveDto[]>(tiposSujetoObigado),
                Actividades = ObjectMapper.Map<DescriptiveDto[]>(actividades),
                CondicionesFiscales = ObjectMapper.Map<DescriptiveDto[]>(condicionesFiscales),
                CanalesOperacion = ObjectMapper.Map<DescriptiveDto[]>(canalesOperacion),
                PerfilesInversor = ObjectMapper.Map<DescriptiveDto[]>(perfilesInversor),
                Users = ObjectMapper.Map<UserListDto[]>(users)
            };

        }

        /// <summary>
        /// Returns the single customer tied to the person in the current tenant, with nationality,
        /// sex, obligated-subject type and account-officer user included; when none matches, null
        /// is what gets mapped.
        /// </summary>
        [AbpAuthorize("People.Permissions")]
        public async Task<CustomerDto> GetCustomerForPerson(long personId)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            var dbContext = await DbContextProvider.GetDbContextAsync();
            var customer = await dbContext.Customers
                .AsNoTracking()
                .Include(p => p.Person)
                .Include(p => p.Nacionalidad)
                .Include(p => p.Sexo)
                .Include(p => p.TipoSujetoObligado)
                .Include(p => p.OficialCuentaUser)
                .FirstOrDefaultAsync(x =>
                    x.PersonId == personId
                    && x.TenantId == tenantId);

            return ObjectMapper.Map<CustomerDto>(customer);
        }

        /// <summary>
        /// With ABP, listing two permissions lets a caller holding either one download the
        /// document.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("People.Permissions.Customers.Kyc", "People.Permissions.Customers.Kyc.Edit")]
        public async Task<FileDto> GetCustomerKycDocument(long customerKycId)
        {
            // Tenant id scopes the KYC lookup below.
            int tenantId = GetCurrentTenantIdOrCrash();
            var dbContext = await DbContextProvider.GetDbContextAsync();
            // BinaryObject is included because its Bytes become the file content; the tenant
            // filter makes another tenant's id fail with not found.
            var kyc = await dbContext.CustomerKyc
                .AsNoTracking()
                .Include(p => p.BinaryObject)
                .FirstOrDefaultAsync(x => x.Id == customerKycId && x.TenantId == tenantId);

            if (kyc == null)
                throw new UserFriendlyException(L("CustomerKyc.Msg.NotFound"));

            // Customer and person are fetched only to obtain the person's name for the file name.
            var cust = await dbContext.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == kyc.CustomerId);

            var person = await dbContext.People
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == cust.PersonId);

            // ToSlug turns the display name into a form meant for a file name.
            var name = person.Name.ToSlug();
            // The name joins the slug, the KYC version and the expiration as yyyy-MM-dd, e.g.
            // version 3 gives KYC-{slug}-3-{expiration}.pdf, always with the PDF content type.
            var customerFileDto = new FileDto($"KYC-{name}-{kyc.Version}-{kyc.Expiration:yyyy-MM-dd}.pdf", "application/pdf");
            // The bytes are cached under the new FileDto's token, so the caller needs the returned
            // token to fetch the file content.
            _tempFileCacheManager.SetFile(customerFileDto.FileToken, kyc.BinaryObject.Bytes);

            return customerFileDto;
        }
    }
}
