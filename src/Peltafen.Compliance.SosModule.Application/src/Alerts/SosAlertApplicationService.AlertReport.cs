/*
 * Builds a PDF report for one SOS alert and lists a person's alerts page by page. GetAlertReport
 * loads the alert and its related data from the current unit of work's database context, with no
 * change tracking. It gathers the customer, addresses, corporate structure, accounts, earlier
 * alerts, workflow instance, jobs and attachments into an AlertReportModel. AlertReportBuilder
 * renders that model, and the bytes go into the temp file cache under the returned FileDto's
 * token. GetAlertsByPersonForList queries the alert repository for one person in the current
 * tenant, counts the matches, then sorts and pages them.
 */
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Authorization;
using Abp.Collections.Extensions;
using Abp.Configuration;
using Abp.DynamicEntityProperties;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Organizations;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization.Accounts.Dto;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Authorization.Users.Profile.Dto;
using Peltafen.Compliance.Authorization.Users.Profile;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.People;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Structures;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Timing;
using Peltafen.Compliance.Url;
using Peltafen.Compliance.Workflows;
using Abp.UI.Inputs;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using Abp.EntityFrameworkCore.Uow;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosAlertApplicationService : SosApplicationServiceBase, ISosAlertApplicationService
    {
        [HttpGet]
        public async Task<FileDto> GetAlertReport(long id)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            var alert = await cntx.SosAlert
                .Include(p => p.AlertConfiguration)
                .Include(p => p.CreatedByUser)
                .Include(p => p.TreatedByUser)
                .Include(p => p.SystemLogs)
                .ThenInclude(p => p.CreatorUser)
                .Include(p => p.Person)
                .ThenInclude(p => p.IdentificationType)
                .Include(p => p.Person)
                .ThenInclude(p => p.EmpresaTrans)
                .Include(p => p.Person)
                .ThenInclude(p => p.SucursalTrans)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);

            // The alert is looked up by id alone, so the tenant is checked here. An alert owned by
            // another tenant gives the same not-found message as an id that does not exist.
            if (alert is null || alert.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("SosAlert.Msg.NotFound"));
            }

            var model = new AlertReportModel
            {
                Alert = ObjectMapper.Map<SosAlertDto>(alert)
            };

            // Alerts without a clob row still produce a report. An empty SosAlertClobData is used
            // instead, so the snapshot step below has an object to read from.
            var alertClobData = await cntx.SosAlertClobData.AsNoTracking().FirstOrDefaultAsync(x => x.AlertId == alert.Id);
            if (alertClobData is null)
            {
                alertClobData = new SosAlertClobData();
            }
            model.AlertClobData = alertClobData;

            // The origin information comes from one overload of GetAlertOriginInformationAsync,
            // while its Rules list is taken from the overload with the arguments in a different
            // order.
            model.Alert.OriginInformation = await GetAlertOriginInformationAsync(cntx, tenantId, alert.Id);
            model.Alert.OriginInformation.Rules = (await GetAlertOriginInformationAsync(alert.Id, tenantId, cntx)).Rules;
            model.Alert.Snapshot = alertClobData.SerializedSnapshot.DeserializeFromJson(new SosAlertSnapshot());

            var customer = await cntx.Customers
                .Include(p => p.Actividad)
                .Include(p => p.CondicionFiscal)
                .Include(p => p.CondicionLaboral)
                .Include(p => p.Nacionalidad)
                .Include(p => p.OficialCuentaUser)
                .Include(p => p.Ocupacion)
                .Include(p => p.Sexo)
                .Include(p => p.TipoSujetoObligado)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.PersonId == alert.PersonId);

            // When the person has no customer record, model.Customer is left as the model's
            // default and the report is built without it.
            if (customer is not null)
            {
                model.Customer = ObjectMapper.Map<CustomerDto>(customer);
            }

            var domicilios = await cntx.Domicilios
                .Include(p => p.Pais)
                .Include(p => p.Provincia)
                .AsNoTracking()
                .Where(x => x.PersonId == alert.PersonId && !x.IsDeleted)
                .ToListAsync();

            model.Domicilios = ObjectMapper.Map<List<DomicilioDto>>(domicilios);

            // Corporate structure is only loaded for juridical persons. For other person types,
            // model.CorporateStructure is not assigned.
            if (alert.Person.PersonType == PersonType.Juridical)
            {
                var corporateStructures = await cntx.CorporateStructure
                    .Include(x => x.RelatedPerson)
                        .ThenInclude(x => x.IdentificationType)
                    .Include(x => x.TipoNomina)
                    .AsNoTracking()
                    .Where(x => x.PersonaJuridicaId == alert.Person.Id && !x.IsDeleted)
                    .ToListAsync();

                model.CorporateStructure = 
                    ObjectMapper.Map<List<CorporateStructureDto>>(corporateStructures);
            }

            // Accounts linked to the person are ordered by account number, so they appear in a
            // stable order in the report.
            var scps = await cntx.SosCuentaPerson
                .Include(p => p.Cuenta)
                .ThenInclude(p => p.TipoCuenta)
                .Include(p => p.TipoRelacion)
                .Include(p => p.TipoFirmante)
                .AsNoTracking()
                .Where(x => x.PersonId == alert.PersonId)
                .OrderBy(x => x.Cuenta.NumeroCuenta)
                .ToListAsync();

            model.Cuentas = ObjectMapper.Map<List<SosCuentaPersonDto>>(scps);

            // The history lists the person's other alerts, excluding the one being reported, in
            // ascending id order.
            var alertHistory = await cntx.SosAlert
                .Include(p => p.AlertConfiguration)
                .Include(p => p.CreatedByUser)
                .Include(p => p.TreatedByUser)
                .AsNoTracking()
                .Where(x => x.PersonId == alert.PersonId && x.Id != alert.Id)
                .OrderBy(x => x.Id)
                .ToListAsync();

            model.AlertHistory = ObjectMapper.Map<List<SosAlertDto>>(alertHistory);

            // The workflow instance is looked up by the alert's WorkflowInstanceId, and the jobs
            // below use the same key, so both describe the same workflow.
            var instance = await cntx.WorkflowInstances
                .Include(x => x.CreatedByUser)
                .Include(x => x.ClosedByUser)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == alert.WorkflowInstanceId);

            model.WorkflowInstance = ObjectMapper.Map<WorkflowInstanceDto>(instance);

            // Jobs are ordered by creation time, so the report shows the workflow steps in the
            // order they were created.
            var jobs = await cntx.Jobs
                .Include(x => x.AssignedOU)
                .Include(x => x.AssignedUser)
                .Include(x => x.AssigneeUser)
                .Include(x => x.CreatedByUser)
                .Include(x => x.TreatedByUser)
                .AsNoTracking()
                .Where(x => x.InstanceId == alert.WorkflowInstanceId)
                .OrderBy(x => x.CreatedOnUtc)
                .ToListAsync();

            model.Jobs = ObjectMapper.Map<List<JobDto>>(jobs);

            // Soft-deleted attachments are filtered out here, the same way addresses and corporate
            // structure are filtered above.
            var attachments = await cntx.SosAlertAttachment
                .AsNoTracking()
                .Where(x => x.AlertId == alert.Id && !x.IsDeleted)
                .ToListAsync();

            model.AlertAttachments = ObjectMapper.Map<List<SosAlertAttachmentDto>>(attachments);

            // The logo is read from a fixed path under the web root and passed to the report
            // builder.
            string logo = Path.Combine(_hostingEnvironment.WebRootPath, "Common", "Images", "peltafen-group.jpg");

            // The user-scope default time zone for the tenant is passed to the builder along with
            // the localization manager.
            string timeZoneId = await _timeZoneService.GetDefaultTimezoneAsync(SettingScopes.User, tenantId);
            var dch = new AlertReportBuilder(LocalizationManager, logo, timeZoneId);

            // The file name joins the alert number and the current clock time. The time uses dots
            // instead of colons, which Windows does not allow in file names.
            var result = new FileDto($"sos-alert-report-{alert.AlertNo}_{Clock.Now:yyyy-MM-ddTHH.mm.ss}.pdf", "application/pdf");
            // Only the token is returned to the caller. The PDF bytes stay in the temp file cache,
            // where a later request reads them by that token.
            _tempFileCacheManager.SetFile(result.FileToken, dch.BuildReport(model));

            return result;
        }

        /// <summary>
        /// Unlike GetAlertReport, this method filters on tenant in the query itself rather than
        /// checking after loading.
        /// </summary>
        [HttpPost]
        public async Task<PagedResultDto<SosAlertDto>> GetAlertsByPersonForList(SosAlertByPersonListInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            var query = _sosAlertRepository.GetAll()
                .Include(p => p.AlertConfiguration)
                .Include(p => p.CreatedByUser)
                .Include(p => p.TreatedByUser)
                .AsNoTracking()
                .Where(x => x.PersonId == input.PersonId && x.TenantId == tenantId);

            // The count runs on the filtered query before sorting and paging, so totalCount covers
            // every matching alert, not just the page returned.
            var totalCount = await query.CountAsync();

            // OrderBy here takes the input's Sorting text as a dynamic expression through
            // System.Linq.Dynamic.Core. PageBy then applies the input's skip and take values.
            var audits = await query.OrderBy(input.Sorting)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<SosAlertDto>(totalCount, ObjectMapper.Map<List<SosAlertDto>>(audits));
        }
    }
}
