/*
 * Creates a new customer or updates an existing one for the current tenant, along with the person
 * record the customer is linked to. On create, it looks up a person by identification,
 * identification type and company scope, ignoring soft-delete. It then inserts a new person,
 * revives a deleted one, or reuses a live one, and rejects the call if that person already has a
 * customer. After saving, it can start one background risk-assessment job per requested matrix
 * whose base entity is Customer, logging each request. It returns the mapped DTO with its dynamic
 * form data reloaded.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Configuration;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Runtime.Caching;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

using Newtonsoft.Json;


using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.People.Customers;

#endregion

namespace Peltafen.Compliance.People;

public partial class PeopleAppService : ComplianceAppServiceBase, IPeopleAppService
{
  #region Implementation of ICustomersAppService

  [HttpPost]
  [AbpAuthorize("People.Permissions.Customers.Edit")]
  public async Task<CustomerDto> CreateOrUpdateCustomer(CustomerEditInput input)
  {
    var tenantId = GetCurrentTenantIdOrCrash();
    // The explicit conversion from long? to long throws InvalidOperationException when there is no
    // logged-in user.
    var userId = (long) AbpSession.UserId!;
    // This setting controls company scoping. When it is true, persons are shared and stored with a
    // null EmpresaId. When it is false, every person belongs to one EmpresaId, so the input must
    // supply one.
    var spbe = await GetBooleanSettingAsync("People.SharePeopleBetweenEmpresas", tenantId);
    if(!spbe && !input.EmpresaId.HasValue)
    {
      throw new UserFriendlyException(L("Person.Val.EmpresaId.Required"));
    }

    Customer customer;
    if(input.Id == null)
    {
      // With the soft-delete filter off, a previously deleted person with the same identification
      // is found and reused instead of inserted again.
      using(CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
      {
        // Because && binds tighter than ||, the last clause matches the input's EmpresaId when
        // sharing is off, and a null EmpresaId when sharing is on.
        var savedPerson = _personRepository.FirstOrDefault(x => 
          x.Identification == input.Identification &&
          x.IdentificationTypeId == input.IdentificationTypeId && 
          x.TenantId == tenantId && (!spbe && x.EmpresaId == input.EmpresaId || spbe && x.EmpresaId == null));
        if(savedPerson is {})
        {
          // The soft-delete filter is still off here, so a soft-deleted customer for this person
          // also raises the duplicate error.
          var savedCustomer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == savedPerson.Id);
          if(savedCustomer is {})
          {
            throw new UserFriendlyException(L("Customer.Msg.Duplicated"));
          }
        }
        // For example, a legal person sent with Identification "301234" and a blank IdTributaria
        // is stored with IdTributaria "301234".
        if(input.PersonType != PersonType.Natural && string.IsNullOrWhiteSpace(input.IdTributaria))
        {
          input.IdTributaria = input.Identification;
        }
        
        // A person that was found and is not deleted is reused as is, and none of its fields are
        // overwritten.
        if(savedPerson == null) {
          savedPerson = new Person()
          {
            TenantId = tenantId,
            Identification= input.Identification,
            IdentificationTypeId = input.IdentificationTypeId,
            EmpresaId = spbe?(int?)null:input.EmpresaId,
            PersonType = input.PersonType,
            IdTributaria = input.IdTributaria,
            EmpresaTransId = input.EmpresaTransId,
            SucursalTransId = input.SucursalTransId
          };
          // Only name parts for which IsPresent holds are trimmed and joined with single spaces,
          // and the result goes through Ellipse(256). For example, PrimerNombre " Ana ", a missing
          // SegundoNombre and ApellidoPaterno "Ruiz" give "Ana Ruiz".
          if(savedPerson.PersonType == PersonType.Natural) {
            var nameParts = new List<string>();
            if(input.PrimerNombre.IsPresent()) {
              nameParts.Add(input.PrimerNombre.Trim());
            }
            if(input.SegundoNombre.IsPresent()) {
              nameParts.Add(input.SegundoNombre.Trim());
            }
            if(input.ApellidoPaterno.IsPresent()) {
              nameParts.Add(input.ApellidoPaterno.Trim());
            }
            if(input.ApellidoMaterno.IsPresent()) {
              nameParts.Add(input.ApellidoMaterno.Trim());
            }
            savedPerson.Name = string.Join(' ', nameParts).Ellipse(256);
          } else {
            savedPerson.Name = input.Name;
          }
          await _personRepository.InsertAsync(savedPerson);
        } else if(savedPerson.IsDeleted) {
          savedPerson.PersonType = input.PersonType;
          savedPerson.IdTributaria = input.IdTributaria;
          savedPerson.EmpresaTransId = input.EmpresaTransId;
          savedPerson.SucursalTransId = input.SucursalTransId;
          if(savedPerson.PersonType == PersonType.Natural) {
            var nameParts = new List<string>();
            if(input.PrimerNombre.IsPresent()) {
              nameParts.Add(input.PrimerNombre.Trim());
            }
            if(input.SegundoNombre.IsPresent()) {
              nameParts.Add(input.SegundoNombre.Trim());
            }
            if(input.ApellidoPaterno.IsPresent()) {
              nameParts.Add(input.ApellidoPaterno.Trim());
            }
            if(input.ApellidoMaterno.IsPresent()) {
              nameParts.Add(input.ApellidoMaterno.Trim());
            }
            savedPerson.Name = string.Join(' ', nameParts).Ellipse(256);
          } else {
            savedPerson.Name = input.Name;
          }
          savedPerson.IsDeleted = false;
          savedPerson.DeletionTime = null;
          savedPerson.DeleterUserId = null;
          await _personRepository.UpdateAsync(savedPerson);
        }
        // The customer is linked through the Person navigation rather than PersonId, so a person
        // inserted just above is saved with it and its key is filled in.
        customer = new Customer()
        {
          Person = savedPerson,
          TenantId = tenantId,
          ApellidoMaterno = input.ApellidoMaterno,
          ApellidoPaterno = input.ApellidoPaterno,
          PrimerNombre = input.PrimerNombre,
          SegundoNombre = input.SegundoNombre,
          FechaNacimiento = input.FechaNacimiento,
          LugarNacimiento = input.LugarNacimiento,
          NacionalidadId = input.NacionalidadId,
          SexoId = input.SexoId,
          EsPep = input.EsPep,
          PepPaisId = input.PepPaisId,
          PepCargo = input.PepCargo,
          PepOrganismo = input.PepOrganismo,
          EstadoCivilId = input.EstadoCivilId,
          OcupacionId = input.OcupacionId,
          CondicionLaboralId = input.CondicionLaboralId,
          FechaConstitucionSociedad = input.FechaConstitucionSociedad,
          FechaInscripcion = input.FechaInscripcion,
          NumeroInscripcion = input.NumeroInscripcion,
          FormaJuridicaId = input.FormaJuridicaId,
          Email1 = input.Email1,
          Email2 = input.Email2,
          Phone1 = input.Phone1,
          Phone2 = input.Phone2,
          EsSujetoObligado = input.EsSujetoObligado,
          TipoSujetoObligadoId = input.TipoSujetoObligadoId,
          ActividadId = input.ActividadId,
          CondicionFiscalId = input.CondicionFiscalId,
          FechaIngreso = input.FechaIngreso,
          OficialCuentaUserId = input.OficialCuentaUserId,
          CanalOperacionId = input.CanalOperacionId,
          PerfilInversorId = input.PerfilInversorId,
          PerfilTransaccional = input.PerfilTransaccional,
          PerfilDocumental = input.PerfilDocumental,
          SerializedDynFormData = input.DynFormData.Serialize()
        };
        await _customerRepository.InsertAsync(customer);
      }
      
    } else {
      // A customer that belongs to another tenant gets the same not-found message as a missing
      // one.
      customer = await _customerRepository.FirstOrDefaultAsync(x=>x.Id == input.Id);
      if(customer == null || customer.TenantId != tenantId) {
        throw new UserFriendlyException(L("Customer.Msg.NotFound"));
      }
      // The update path leaves the person's Identification, IdentificationTypeId and EmpresaId
      // unchanged, and edits only its type, name, tax id and transaction ids.
      var savedPerson = _personRepository.FirstOrDefault(x=>x.Id == customer.PersonId);
      savedPerson.PersonType = input.PersonType;
      // The name is rebuilt with the same part-joining rule used on create.
      if(savedPerson.PersonType == PersonType.Natural) {
        var nameParts = new List<string>();
        if(input.PrimerNombre.IsPresent()) {
          nameParts.Add(input.PrimerNombre.Trim());
        }
        if(input.SegundoNombre.IsPresent()) {
          nameParts.Add(input.SegundoNombre.Trim());
        }
        if(input.ApellidoPaterno.IsPresent()) {
          nameParts.Add(input.ApellidoPaterno.Trim());
        }
        if(input.ApellidoMaterno.IsPresent()) {
          nameParts.Add(input.ApellidoMaterno.Trim());
        }
        savedPerson.Name = string.Join(' ', nameParts).Ellipse(256);
      } else {
        savedPerson.Name = input.Name;
        // The tax id fallback applies only to non-natural persons here. A natural person keeps
        // whatever IdTributaria was sent, including a blank one.
        if(string.IsNullOrWhiteSpace(input.IdTributaria)) {
          input.IdTributaria = input.Identification;
        }
      }
      savedPerson.IdTributaria = input.IdTributaria;
      savedPerson.EmpresaTransId = input.EmpresaTransId;
      savedPerson.SucursalTransId = input.SucursalTransId;
      await _personRepository.UpdateAsync(savedPerson);
      
      customer.ApellidoMaterno = input.ApellidoMaterno;
      customer.ApellidoPaterno = input.ApellidoPaterno;
      customer.PrimerNombre = input.PrimerNombre;
      customer.SegundoNombre = input.SegundoNombre;
      customer.FechaNacimiento = input.FechaNacimiento;
      customer.LugarNacimiento = input.LugarNacimiento;
      customer.NacionalidadId = input.NacionalidadId;
      customer.NacionalidadId = input.NacionalidadId;
      customer.SexoId = input.SexoId;
      customer.EsPep = input.EsPep;
      customer.PepPaisId = input.PepPaisId;
      customer.PepCargo = input.PepCargo;
      customer.PepOrganismo = input.PepOrganismo;
      customer.EstadoCivilId = input.EstadoCivilId;
      customer.OcupacionId = input.OcupacionId;
      customer.CondicionLaboralId = input.CondicionLaboralId;
      customer.FechaConstitucionSociedad = input.FechaConstitucionSociedad;
      customer.FechaInscripcion = input.FechaInscripcion;
      customer.NumeroInscripcion = input.NumeroInscripcion;
      customer.FormaJuridicaId = input.FormaJuridicaId;
      customer.Email1 = input.Email1;
      customer.Email2 = input.Email2;
      customer.Phone1 = input.Phone1;
      customer.Phone2 = input.Phone2;
      customer.EsSujetoObligado = input.EsSujetoObligado;
      customer.TipoSujetoObligadoId = input.TipoSujetoObligadoId;
      customer.ActividadId = input.ActividadId;
      customer.CondicionFiscalId = input.CondicionFiscalId;
      customer.FechaIngreso = input.FechaIngreso;
      customer.CanalOperacionId = input.CanalOperacionId;
      customer.PerfilInversorId = input.PerfilInversorId;
      customer.PerfilTransaccional = input.PerfilTransaccional;
      customer.PerfilDocumental = input.PerfilDocumental;
      // The dynamic form data is stored as a serialized string. The same string is parsed again
      // before the method returns.
      customer.SerializedDynFormData = input.DynFormData.Serialize();
      await _customerRepository.UpdateAsync(customer);
    }
    // This marks the "People.Customer" dynamic form as in use for the tenant on every save,
    // whether it is a create or an update.
    await _dynamicFormHelpers.SetInUseAsync(tenantId, "People.Customer");
    // Saving here gives a newly created customer and person their database ids before customer.Id
    // and customer.PersonId are passed to the jobs and history rows below.
    await CurrentUnitOfWork.SaveChangesAsync();

    // A null or empty RunRiskMatrixes array skips risk assessment entirely.
    if(input.RunRiskMatrixes is { Length: > 0 }) {
      // Requested ids with no matching configuration are silently dropped. Matrices whose base
      // entity is not Customer are filtered out below.
      var matrixes = await _matrixConfigurationRepository.GetAll().AsNoTracking().Where(x => input.RunRiskMatrixes.Contains(x.Id))
                         .ToListAsync();
      foreach(var matrix in matrixes.Where(x=>x.BaseEntityType==typeof(Customer))) {
        // Each qualifying matrix starts one background job for this customer and adds one history
        // row recording the matrix, customer, person, method, service type name and requesting
        // user.
        _riskAssessmentJobLauncher.LaunchEntityBackgroundJob(tenantId, userId, matrix.Id, customer.Id, false, false);
        _userRequestHistoryRepository.Insert(new() {
            TenantId = tenantId,
            MatrixId = matrix.Id,
            PersonId = customer.PersonId,
            CustomerId = customer.Id,
            MethodName = nameof(CreateOrUpdateCustomer),
            ServiceName = GetType().FullName.Ellipse(256),
            CreationTime = Clock.Now.Truncate(),
            CreatorUserId = userId,
          }
        );
      }
      // This second save persists the history rows, which were inserted after the first save.
      await CurrentUnitOfWork.SaveChangesAsync();
    }
    
    var customerDto = ObjectMapper.Map<CustomerDto>(customer);
    // The DTO's form data is loaded from the stored serialized string rather than copied from the
    // input, so it reflects what was actually saved.
    customerDto.DynFormData = await _dynamicFormHelpers.LoadDynamicFormDataAsync(tenantId, "People.Customer", customer.SerializedDynFormData);
    return customerDto;
  }
  #endregion
}
