/*
 * Creates or updates a supplier and the person record behind it, for the current tenant, from one
 * edit input, and returns the stored state. With an Id it loads the supplier, checks access,
 * overwrites the person's and supplier's fields and sends a changed due diligence result back to
 * pending confirmation. Without an Id it finds a person by identification, reviving a soft-deleted
 * one or inserting a new one, rejects a person that already has a supplier, and inserts the
 * supplier. Both paths then mark the supplier dynamic form as in use, save, and map the result
 * back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.People.DueDilligence;
using Peltafen.Compliance.People.Suppliers;

namespace Peltafen.Compliance.People;

public partial class PeopleAppService
{
    public async Task<SupplierEditInput> UpdateSupplierExternal(SupplierEditInput input)
    {
        var tenantId = GetCurrentTenantIdOrCrash();
        // spbe holds this boolean tenant setting; when it is false every person is scoped to a
        // company, so an EmpresaId is required.
        var spbe = await GetBooleanSettingAsync("People.SharePeopleBetweenEmpresas", tenantId);
        if (!spbe && input.EmpresaId is null)
            throw new UserFriendlyException(L($"{nameof(Person)}.Val.{nameof(input.EmpresaId)}.Required"));

        Supplier supplier;
        if (input.Id is not null)
        {
            // The tenant check keeps a caller from editing another tenant's supplier by passing
            // its id, and an external user edits only the supplier linked to them.
            supplier = await _supplierRepository.FirstOrDefaultAsync(x =>
                               x.Id == input.Id && x.TenantId == tenantId) ??
                           throw new UserFriendlyException(L($"{nameof(Supplier)}.Msg.NotFound"));
            // Callers who are not the supplier's ExternalUserId need the edit permission; without
            // it they get the same NotFound message as for a missing id.
            if (supplier.ExternalUserId != AbpSession.UserId && !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.Edit"))
                throw new UserFriendlyException(L($"{nameof(Supplier)}.Msg.NotFound"));
            var person = _personRepository.FirstOrDefault(x => x.Id == supplier.PersonId);
            person.PersonType = input.PersonType;
            if (person.PersonType == PersonType.PhysicalPerson)
            {
                // For physical persons the name is built from the present name parts, trimmed and
                // joined by single spaces: " Ana ", null, "Ruiz", "" gives "Ana Ruiz", passed
                // through Ellipse(256).
                List <string> words = [];
                if (input.PrimerNombre.IsPresent())
                    words.Add(input.PrimerNombre.Trim());
                if (input.SegundoNombre.IsPresent())
                    words.Add(input.SegundoNombre.Trim());
                if (input.ApellidoPaterno.IsPresent())
                    words.Add(input.ApellidoPaterno.Trim());
                if (input.ApellidoMaterno.IsPresent())
                    words.Add(input.ApellidoMaterno.Trim());

                person.Name = string.Join(' ', words).Ellipse(256);
            }
            else
                person.Name = input.Name;

            // These person fields are overwritten from the input even when null, as are the
            // supplier fields below.
            person.IdTributaria = input.IdTributaria;
            person.EmpresaTransId = input.EmpresaTransId;
            person.SucursalTransId = input.SucursalTransId;
            await _personRepository.UpdateAsync(person);
            supplier.ApellidoMaterno = input.ApellidoMaterno;
            supplier.ApellidoPaterno = input.ApellidoPaterno;
            supplier.PrimerNombre = input.PrimerNombre;
            supplier.SegundoNombre = input.SegundoNombre;
            supplier.FechaConstitucionSociedad = input.FechaConstitucionSociedad;
            supplier.FechaInscripcion = input.FechaInscripcion;
            supplier.NumeroInscripcion = input.NumeroInscripcion;
            supplier.FormaJuridicaId = input.FormaJuridicaId;
            supplier.ActividadId = input.ActividadId;
            supplier.CondicionFiscalId = input.CondicionFiscalId;
            supplier.FechaIngreso = input.FechaIngreso;
            supplier.NombreContactoPagos = input.NombreContactoPagos;
            supplier.TelefonoPagos = input.TelefonoPagos;
            supplier.MailPagos = input.MailPagos;
            supplier.EsPep = input.EsPep;
            supplier.PepRelation = input.PepRelation;
            supplier.PepTitularName = input.PepTitularName;
            supplier.PepPolitcalPosition = input.PepPolitcalPosition;
            supplier.PepOrganization = input.PepOrganization;
            supplier.PepStartPosition = input.PepStartPosition;
            supplier.PepEndPosition = input.PepEndPosition;
            supplier.EsSujetoObligado = input.EsSujetoObligado;
            supplier.TipoSujetoObligadoId = input.TipoSujetoObligadoId;
            // Dynamic form answers are stored as one serialized string and read back through the
            // form helpers at the end.
            supplier.SerializedDynFormData = input.DynFormData.Serialize();

            // Any recorded result other than PendingConfirmation is reset, so an edited supplier
            // must be confirmed again; a null result stays null.
            if (supplier.DueDilligenceProcessResult is not null and not DueDilligenceProcessResult.PendingConfirmation)
                supplier.DueDilligenceProcessResult = DueDilligenceProcessResult.PendingConfirmation;

            await _supplierRepository.UpdateAsync(supplier);
        }
        else
        {
            // Soft-deleted rows are visible for this whole block, so a deleted person can be
            // revived rather than duplicated, and a deleted supplier still counts as a duplicate.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // When spbe is false the person must belong to input.EmpresaId; when true only
                // persons with no EmpresaId match. The same identification can thus exist once per
                // company, or once per tenant when shared.
                Person person = _personRepository.FirstOrDefault(x =>
                    x.Identification == input.Identification &&
                    x.IdentificationTypeId == input.IdentificationTypeId &&
                    x.TenantId == tenantId &&
                    ((!spbe && x.EmpresaId == input.EmpresaId) || (spbe && x.EmpresaId == null)));
                if (person is not null)
                {
                    var existingSupplier = await _supplierRepository.FirstOrDefaultAsync(x =>
                        x.PersonId == person.Id);
                    if (existingSupplier is not null)
                        throw new UserFriendlyException(L($"{nameof(Supplier)}.Msg.Duplicated"));
                }

                // Non-physical persons fall back to Identification as IdTributaria when it is
                // blank. This runs before both the insert and the revive branch, and it changes
                // the input object.
                if (input.PersonType != PersonType.PhysicalPerson && string.IsNullOrWhiteSpace(input.IdTributaria))
                    input.IdTributaria = input.Identification;

                if (person is null)
                {
                    // EmpresaId stays null when people are shared, matching the lookup above.
                    person = new()
                    {
                        TenantId = tenantId,
                        Identification = input.Identification,
                        IdentificationTypeId = input.IdentificationTypeId,
                        EmpresaId = spbe ? null : input.EmpresaId,
                        PersonType = input.PersonType,
                        IdTributaria = input.IdTributaria,
                        EmpresaTransId = input.EmpresaTransId,
                        SucursalTransId = input.SucursalTransId,
                    };
                    if (person.PersonType == PersonType.PhysicalPerson)
                    {
                        List <string> words = [];
                        if (input.PrimerNombre.IsPresent())
                            words.Add(input.PrimerNombre.Trim());
                        if (input.SegundoNombre.IsPresent())
                            words.Add(input.SegundoNombre.Trim());
                        if (input.ApellidoPaterno.IsPresent())
                            words.Add(input.ApellidoPaterno.Trim());
                        if (input.ApellidoMaterno.IsPresent())
                            words.Add(input.ApellidoMaterno.Trim());

                        person.Name = string.Join(' ', words).Ellipse(256);
                    }
                    else
                        person.Name = input.Name;

                    await _personRepository.InsertAsync(person);
                }
                else if (person.IsDeleted)
                {
                    person.PersonType = input.PersonType;
                    person.IdTributaria = input.IdTributaria;
                    person.EmpresaTransId = input.EmpresaTransId;
                    person.SucursalTransId = input.SucursalTransId;
                    if (person.PersonType == PersonType.PhysicalPerson)
                    {
                        List <string> words = [];
                        if (input.PrimerNombre.IsPresent())
                            words.Add(input.PrimerNombre.Trim());
                        if (input.SegundoNombre.IsPresent())
                            words.Add(input.SegundoNombre.Trim());
                        if (input.ApellidoPaterno.IsPresent())
                            words.Add(input.ApellidoPaterno.Trim());
                        if (input.ApellidoMaterno.IsPresent())
                            words.Add(input.ApellidoMaterno.Trim());

                        person.Name = string.Join(' ', words).Ellipse(256);
                    }
                    else
                        person.Name = input.Name;

                    // Clearing the three soft-delete fields makes the person visible again once
                    // the filter is back on.
                    person.IsDeleted = false;
                    person.DeletionTime = null;
                    person.DeleterUserId = null;
                    await _personRepository.UpdateAsync(person);
                }

                // The supplier is linked through the Person navigation rather than a PersonId, so
                // a newly inserted person gets its key when changes are saved.
                supplier = new()
                {
                    Person = person,
                    TenantId = tenantId,
                    ApellidoMaterno = input.ApellidoMaterno,
                    ApellidoPaterno = input.ApellidoPaterno,
                    PrimerNombre = input.PrimerNombre,
                    SegundoNombre = input.SegundoNombre,
                    FechaConstitucionSociedad = input.FechaConstitucionSociedad,
                    FechaInscripcion = input.FechaInscripcion,
                    NumeroInscripcion = input.NumeroInscripcion,
                    FormaJuridicaId = input.FormaJuridicaId,
                    ActividadId = input.ActividadId,
                    CondicionFiscalId = input.CondicionFiscalId,
                    FechaIngreso = input.FechaIngreso,
                    NombreContactoPagos = input.NombreContactoPagos,
                    TelefonoPagos = input.TelefonoPagos,
                    MailPagos = input.MailPagos,
                    EsPep = input.EsPep,
                    PepRelation = input.PepRelation,
                    PepTitularName = input.PepTitularName,
                    PepPolitcalPosition = input.PepPolitcalPosition,
                    PepOrganization = input.PepOrganization,
                    PepStartPosition = input.PepStartPosition,
                    PepEndPosition = input.PepEndPosition,
                    EsSujetoObligado = input.EsSujetoObligado,
                    TipoSujetoObligadoId = input.TipoSujetoObligadoId,
                    SerializedDynFormData = input.DynFormData.Serialize()
                };
                await _supplierRepository.InsertAsync(supplier);
            }
        }
        
        // Runs for both the update and the create path, inside the same unit of work as the
        // supplier change.
        await _dynamicFormHelpers.SetInUseAsync(tenantId, "People.Supplier");
        // Saving here makes generated ids exist on the supplier before it is mapped into the
        // result.
        await CurrentUnitOfWork.SaveChangesAsync();

        var result = ObjectMapper.Map<SupplierEditInput>(supplier);
        // DynFormData is rebuilt from the stored serialized string, so the caller gets what was
        // saved rather than an echo of its input.
        result.DynFormData = await _dynamicFormHelpers.LoadDynamicFormDataAsync(tenantId, "People.Supplier", supplier.SerializedDynFormData);

        return result;
    }
}
