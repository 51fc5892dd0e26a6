/*
 * Creates or updates three kinds of party records (persons, suppliers and customers), each scoped
 * to the current tenant. Each method first reads a boolean setting that decides whether records
 * are shared across empresas, stored with a null EmpresaId, or bound to one empresa, which makes
 * EmpresaId required. With an Id, the method loads the tenant's record and overwrites its fields.
 * Without one, it rejects a duplicate identification within the same empresa scope and then
 * inserts. Supplier and customer also take type, name and tax id from a linked Person, call
 * EnsureCorrectValues and keep an attached DynFormData record; all three save the unit of work and
 * map the entity back to the input type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore.Repositories;
using Abp.Extensions;
using Abp.MultiTenancy;
using Abp.Timing;
using Abp.UI;
using AutoMapper.Internal.Mappers;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Extensions;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Suppliers;

namespace Peltafen.Compliance.People
{
    public partial class PeopleAppService : ComplianceAppServiceBase, IPeopleAppService
    {
        #region Person Methods

        [AbpAuthorize("People.Permissions")]
        public async Task<PersonEditInput> UpdatePerson(PersonEditInput input)
        {
            // ft is the current tenant id; every lookup below filters on it and every insert
            // stamps it, so an Id belonging to another tenant behaves as not found.
            var ft = GetCurrentTenantIdOrCrash();
            // spbe is read for tenant ft here; the supplier and customer methods read the same
            // switch through the AppSettings key without passing a tenant.
            var spbe = await GetBooleanSettingAsync("People.SharePeopleBetweenEmpresas", ft);

            // When records are not shared, an empresa must be named; when they are shared,
            // input.EmpresaId is ignored and null is stored instead.
            if (!spbe && !input.EmpresaId.HasValue)
                throw new UserFriendlyException(L("Person.Val.EmpresaId.Required"));

            Person fpe;
            if (input.Id.HasValue)
            {
                // Update path: the record must exist for this tenant, or the caller gets the
                // NotFound message.
                fpe = await _personRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == ft);
                if (fpe == null)
                    throw new UserFriendlyException(L("Person.Msg.NotFound"));

                // For any PersonType other than Fisica, a blank tax id defaults to the
                // identification value, so the stored IdTributaria is never blank for those types
                // unless Identification is.
                if (input.PersonType != PersonType.Fisica && input.IdTributaria.IsNullOrWhiteSpace())
                    input.IdTributaria = input.Identification;

                // Only these fields change on an existing person; Identification,
                // IdentificationTypeId and EmpresaId keep their stored values, so the duplicate
                // rule below does not need rechecking here.
                fpe.Name = input.Name;
                fpe.PersonType = input.PersonType;
                fpe.IdTributaria = input.IdTributaria;
                fpe.EmpresaTransId = input.EmpresaTransId;
                fpe.SucursalTransId = input.SucursalTransId;

                await _personRepository.UpdateAsync(fpe);
            }
            else
            {
                // With the SoftDelete filter off, soft-deleted rows also count as duplicates;
                // disposing the scope turns the filter back on, and here the insert runs inside
                // the same scope.
                using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
                {
                    // The duplicate key is identification, identification type, tenant and empresa
                    // scope. Example: with spbe false and EmpresaId 5, a row with the same
                    // identification in empresa 7 does not block the insert, but one in empresa 5
                    // does. With spbe true, only rows whose EmpresaId is null are compared.
                    fpe = _personRepository.FirstOrDefault(x => x.Identification == input.Identification && x.IdentificationTypeId == input.IdentificationTypeId && x.TenantId == ft &&
                        ((!spbe && x.EmpresaId == input.EmpresaId) || (spbe && x.EmpresaId == null)));
                    if (fpe != null)
                        throw new UserFriendlyException(L("Person.Val.Duplicated"));

                    if (input.PersonType != PersonType.Fisica && input.IdTributaria.IsNullOrWhiteSpace())
                        input.IdTributaria = input.Identification;

                    var person = new Person
                    {
                        TenantId = ft,
                        Identification = input.Identification,
                        IdentificationTypeId = input.IdentificationTypeId,
                        EmpresaId = spbe ? null : input.EmpresaId,
                        Name = input.Name,
                        PersonType = input.PersonType,
                        IdTributaria = input.IdTributaria,
                        EmpresaTransId = input.EmpresaTransId,
                        SucursalTransId = input.SucursalTransId
                    };

                    await _personRepository.InsertAsync(person);
                    // fpe points at the new entity so the shared save and mapping below handle
                    // both paths.
                    fpe = person;
                }
            }

            // Saving here lets the database assign the new person's Id before it is mapped into
            // the result.
            await CurrentUnitOfWork.SaveChangesAsync();

            // The returned DTO reflects what was stored, including a defaulted IdTributaria.
            return ObjectMapper.Map<PersonEditInput>(fpe);
        }

        #endregion

        #region Supplier Methods

        public async Task<SupplierEditInput> UpdateSupplier(SupplierEditInput input)
        {
            var ft = GetCurrentTenantIdOrCrash();
            var spbe = await GetBooleanSettingAsync(AppSettings.SharePeopleBetweenEmpresas);

            if (!spbe && !input.EmpresaId.HasValue)
                throw new UserFriendlyException(L("Person.Val.EmpresaId.Required"));

            Supplier fpe;
            if (input.Id.HasValue)
            {
                fpe = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == ft);
                // The same NotFound message covers both a missing supplier and a caller who is
                // neither the supplier's ExternalUserId nor holds
                // People.Permissions.Suppliers.Edit, so the response does not reveal which case
                // applied.
                if (fpe == null || (fpe.ExternalUserId != AbpSession.UserId && !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Edit")))
                    throw new UserFriendlyException(L("Person.Msg.NotFound"));

                if (input.MainPersonId.HasValue)
                {
                    // The linked person is fetched by primary key, and its PersonType, Name and
                    // IdTributaria replace whatever the caller sent.
                    var mpn = await _personRepository.FirstOrDefaultAsync(input.MainPersonId.Value);
                    if (mpn == null)
                        throw new UserFriendlyException(L("EntityNotFound"));

                    input.PersonType = mpn.PersonType;
                    input.BusinessName = mpn.Name;
                    input.IdTributaria = mpn.IdTributaria;
                }

                // EnsureCorrectValues runs after the linked-person overwrite, so it sees the final
                // values about to be stored.
                input.EnsureCorrectValues();

                // Unlike a person update, this path also overwrites Identification,
                // IdentificationTypeId and EmpresaId. The duplicate lookup only runs on the create
                // path.
                fpe.Identification = input.Identification;
                fpe.IdentificationTypeId = input.IdentificationTypeId;
                fpe.BusinessName = input.BusinessName;
                fpe.PersonType = input.PersonType;
                fpe.MainContribution = input.MainContribution;
                fpe.RepresentanteLegal = input.RepresentanteLegal;
                fpe.AgenteRetencionId = input.AgenteRetencionId;
                fpe.ContabilidadEnLinea = input.ContabilidadEnLinea;
                fpe.IdTributaria = input.IdTributaria;
                fpe.MainPersonId = input.MainPersonId;
                fpe.EmpresaId = spbe ? null : input.EmpresaId;
                fpe.EmpresaTransId = input.EmpresaTransId;
                fpe.SucursalTransId = input.SucursalTransId;

                if (input.DFormData != null)
                {
                    // The form record must match both the id sent and this supplier's own
                    // PersonalDFormDataId. A supplier without linked form data, or a mismatched
                    // id, ends in EntityNotFound.
                    var dfd = await CurrentUnitOfWork.GetRepo<DynFormData>().FirstOrDefaultAsync(x => x.Id == input.DFormData.Id && x.Id == fpe.PersonalDFormDataId);
                    if (dfd == null)
                        throw new UserFriendlyException(L("EntityNotFound"));

                    // Only the version ids come from the input: one goes to the form data and one
                    // to its DynForm.
                    dfd.EntityVersionId = input.DFormData.EntityVersionId;
                    dfd.DynForm.EntityVersionId = input.DFormData.DynForm.EntityVersionId;

                    // Encode is passed the record's stored DynValues, not
                    // input.DFormData.DynValues.
                    _formDataEncoderServices.Encode(dfd, dfd.DynValues);
                }

                await _supplierRepository.UpdateAsync(fpe);
            }
            else
            {
                // The duplicate check runs with soft-deleted rows visible, using the same key and
                // empresa-scope rule as for persons. The scope closes before the insert.
                using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
                {
                    fpe = await _supplierRepository.FirstOrDefaultAsync(x => x.Identification == input.Identification && x.IdentificationTypeId == input.IdentificationTypeId &&
                        x.TenantId == ft && ((!spbe && x.EmpresaId == input.EmpresaId) || (spbe && x.EmpresaId == null)));

                    if (fpe != null)
                        throw new UserFriendlyException(L("Person.Val.Duplicated"));
                }

                // New suppliers also take type, name and tax id from a linked Person when one is
                // given, so EnsureCorrectValues sees those values.
                if (input.MainPersonId.HasValue)
                {
                    var mpn = await _personRepository.FirstOrDefaultAsync(input.MainPersonId.Value);
                    if (mpn == null)
                        throw new UserFriendlyException(L("EntityNotFound"));

                    input.PersonType = mpn.PersonType;
                    input.BusinessName = mpn.Name;
                    input.IdTributaria = mpn.IdTributaria;
                }

                input.EnsureCorrectValues();

                var supplier = new Supplier
                {
                    TenantId = ft,
                    Identification = input.Identification,
                    IdentificationTypeId = input.IdentificationTypeId,
                    BusinessName = input.BusinessName,
                    PersonType = input.PersonType,
                    MainContribution = input.MainContribution,
                    RepresentanteLegal = input.RepresentanteLegal,
                    AgenteRetencionId = input.AgenteRetencionId,
                    ContabilidadEnLinea = input.ContabilidadEnLinea,
                    IdTributaria = input.IdTributaria,
                    MainPersonId = input.MainPersonId,
                    EmpresaId = spbe ? null : input.EmpresaId,
                    EmpresaTransId = input.EmpresaTransId,
                    SucursalTransId = input.SucursalTransId
                };

                if (input.DFormData != null)
                {
                    // The new form record's name joins three localized strings with spaces, and
                    // its DynFormId comes from GetModuleSettingId.
                    var dfd = new DynFormData
                    {
                        Name = L("Attachment") + ' ' + L("Entity") + ' ' + L(AppPermissions.PeopleSuppliersExternal),
                        DynFormId = GetModuleSettingId(),
                        EntityVersionId = input.DFormData.EntityVersionId
                    };

                    _formDataEncoderServices.Encode(dfd, input.DFormData.DynValues);

                    // The form record is saved at once so the database assigns its Id. Without
                    // this intermediate save, dfd.Id would still be the default when copied onto
                    // the supplier.
                    CurrentUnitOfWork.GetRepo<DynFormData>().Insert(dfd);
                    await CurrentUnitOfWork.SaveChangesAsync();
                    // The new id is also written back into input.DFormData.
                    input.DFormData.Id = dfd.Id;

                    supplier.PersonalDFormDataId = input.DFormData.Id;
                }

                // The supplier and its link to the form record are saved by the final
                // SaveChangesAsync.
                await _supplierRepository.InsertAsync(supplier);
                fpe = supplier;
            }

            await CurrentUnitOfWork.SaveChangesAsync();

            // The mapped result carries the stored values, including any taken from the linked
            // person.
            return ObjectMapper.Map<SupplierEditInput>(fpe);
        }

        #endregion

        #region Customer Methods

        [AbpAuthorize("People.Permissions")]
        public async Task<CustomerDto> UpdateCustomer(CustomerDto input)
        {
            var ft = GetCurrentTenantIdOrCrash();
            var spbe = await GetBooleanSettingAsync(AppSettings.SharePeopleBetweenEmpresas);

            if (!spbe && !input.EmpresaId.HasValue)
                throw new UserFriendlyException(L("Person.Val.EmpresaId.Required"));

            Customer fpe;
            if (input.Id.HasValue)
            {
                // Customer updates carry no owner check: any caller allowed past the attribute can
                // edit a tenant customer.
                fpe = await _customerRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == ft);
                if (fpe == null)
                    throw new UserFriendlyException(L("Person.Msg.NotFound"));

                if (input.MainPersonId.HasValue)
                {
                    var mpn = await _personRepository.FirstOrDefaultAsync(input.MainPersonId.Value);
                    if (mpn == null)
                        throw new UserFriendlyException(L("EntityNotFound"));

                    input.PersonType = mpn.PersonType;
                    input.BusinessName = mpn.Name;
                    input.IdTributaria = mpn.IdTributaria;
                }

                input.EnsureCorrectValues();

                // This comparison must run before CreditAmount and CreditDays are overwritten
                // below. Example: stored amount 1000 and input 1500 sets the timestamp to now,
                // while unchanged amount and days reset CreditInfoChange to null.
                fpe.CreditInfoChange = (input.CreditAmount != fpe.CreditAmount || input.CreditDays != fpe.CreditDays) ? Clock.Now : null;
                // A credit change puts the customer back to Pending approval; otherwise the
                // previous status is kept.
                fpe.CreditStatus = fpe.CreditInfoChange != null ? ApprovalStatus.Pending : fpe.CreditStatus;

                // As for suppliers, an update also overwrites the identification fields and
                // EmpresaId without a duplicate check.
                fpe.Identification = input.Identification;
                fpe.IdentificationTypeId = input.IdentificationTypeId;
                fpe.BusinessName = input.BusinessName;
                fpe.PersonType = input.PersonType;
                fpe.MainContribution = input.MainContribution;
                fpe.RetentionAgent = input.RetentionAgent;
                fpe.MotherCompany = input.MotherCompany;
                fpe.CreditAmount = input.CreditAmount;
                fpe.CreditDays = input.CreditDays;
                fpe.IdTributaria = input.IdTributaria;
                fpe.MainPersonId = input.MainPersonId;
                fpe.EmpresaId = spbe ? null : input.EmpresaId;
                fpe.EmpresaTransId = input.EmpresaTransId;
                fpe.SucursalTransId = input.SucursalTransId;

                if (input.DFormData != null)
                {
                    // Same rule as for suppliers: the id sent must be this customer's own
                    // PersonalDFormDataId, or EntityNotFound is thrown.
                    var dfd = await CurrentUnitOfWork.GetRepo<DynFormData>().FirstOrDefaultAsync(x => x.Id == input.DFormData.Id && x.Id == fpe.PersonalDFormDataId);
                    if (dfd == null)
                        throw new UserFriendlyException(L("EntityNotFound"));

                    dfd.EntityVersionId = input.DFormData.EntityVersionId;
                    dfd.DynForm.EntityVersionId = input.DFormData.DynForm.EntityVersionId;

                    // As for suppliers, Encode is passed the stored DynValues.
                    _formDataEncoderServices.Encode(dfd, dfd.DynValues);
                }

                await _customerRepository.UpdateAsync(fpe);

                // A credit change triggers a CreditUp message after UpdateAsync and before the
                // final SaveChangesAsync.
                if (fpe.CreditInfoChange != null)
                    await _cmSender.Send(fpe, CMOption.CreditUp);
            }
            else
            {
                // The duplicate check for new customers follows the same key and empresa-scope
                // rule as for persons and suppliers.
                using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
                {
                    fpe = await _customerRepository.FirstOrDefaultAsync(x => x.Identification == input.Identification && x.IdentificationTypeId == input.IdentificationTypeId &&
                        x.TenantId == ft && ((!spbe && x.EmpresaId == input.EmpresaId) || (spbe && x.EmpresaId == null)));

                    if (fpe != null)
                        throw new UserFriendlyException(L("Person.Val.Duplicated"));
                }

                if (input.MainPersonId.HasValue)
                {
                    var mpn = await _personRepository.FirstOrDefaultAsync(input.MainPersonId.Value);
                    if (mpn == null)
                        throw new UserFriendlyException(L("EntityNotFound"));

                    input.PersonType = mpn.PersonType;
                    input.BusinessName = mpn.Name;
                    input.IdTributaria = mpn.IdTributaria;
                }

                input.EnsureCorrectValues();

                // Every new customer starts with CreditInfoChange set to now and status Pending,
                // so its credit terms wait for approval like an edited credit.
                var cust = new Customer
                {
                    TenantId = ft,
                    Identification = input.Identification,
                    IdentificationTypeId = input.IdentificationTypeId,
                    BusinessName = input.BusinessName,
                    PersonType = input.PersonType,
                    MainContribution = input.MainContribution,
                    RetentionAgent = input.RetentionAgent,
                    MotherCompany = input.MotherCompany,
                    CreditAmount = input.CreditAmount,
                    CreditDays = input.CreditDays,
                    IdTributaria = input.IdTributaria,
                    MainPersonId = input.MainPersonId,
                    EmpresaId = spbe ? null : input.EmpresaId,
                    EmpresaTransId = input.EmpresaTransId,
                    SucursalTransId = input.SucursalTransId,
                    CreditInfoChange = Clock.Now,
                    CreditStatus = ApprovalStatus.Pending
                };

                if (input.DFormData != null)
                {
                    var dfd = new DynFormData
                    {
                        Name = L("Attachment") + ' ' + L("Entity") + ' ' + L(AppPermissions.PeopleCustomers),
                        DynFormId = GetModuleSettingId(),
                        EntityVersionId = input.DFormData.EntityVersionId
                    };

                    _formDataEncoderServices.Encode(dfd, input.DFormData.DynValues);

                    CurrentUnitOfWork.GetRepo<DynFormData>().Insert(dfd);
                    // The same intermediate save as for suppliers: it gives the form record an Id
                    // before the customer links to it.
                    await CurrentUnitOfWork.SaveChangesAsync();
                    input.DFormData.Id = dfd.Id;

                    cust.PersonalDFormDataId = input.DFormData.Id;
                }

                await _customerRepository.InsertAsync(cust);
                fpe = cust;

                // CreditInfoChange was just set to Clock.Now, so this condition holds for every
                // new customer and each one triggers the CreditUp message.
                if (cust.CreditInfoChange != null)
                    await _cmSender.Send(cust, CMOption.CreditUp);
            }

            // This single save persists whichever path ran, including changes made before the
            // message was sent.
            await CurrentUnitOfWork.SaveChangesAsync();

            return ObjectMapper.Map<CustomerDto>(fpe);
        }

        #endregion
    }
}
