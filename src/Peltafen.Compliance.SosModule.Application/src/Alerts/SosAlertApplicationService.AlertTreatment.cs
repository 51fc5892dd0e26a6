/*
 * Records a user's treatment of an SOS alert and keeps every other alert of the same case, and the
 * case itself, in step with it; it also starts a workflow for an alert and edits an attachment's
 * description and notes or a case's cover. The treatment path works through the DbContext of the
 * current unit of work, writes everything with one SaveChangesAsync, then rereads the alert
 * through GetAlert. The workflow path uses repositories and reports refusals as a result object
 * rather than throwing. It also saves a Failure log when a ValidationException is caught. Alert,
 * case and attachment lookups are limited to the current tenant.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Linq.Extensions;
using Abp.Timing;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.MultiTenancy;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.Workflows;
using System.Linq.Dynamic.Core;
using Castle.Core.Smtp;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.SosModule.Parametrization;
using Abp.UI;
using Abp.ObjectMapping;
using System.Text.RegularExpressions;
using Abp.EntityFrameworkCore.Uow;
using Abp.Runtime.Session;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosAlertApplicationService :
        SosApplicationServiceBase,
        ISosAlertApplicationService
    {
        /// <summary>
        /// Receive the treatment for a specified alert.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SosAlertDto> RegisterAlertTreatment(SosAlertTreatmentEditInput input)
        {
            // One timestamp is taken so every alert field, case field and case log line written by
            // this call carries the same value.
            var timestamp = Clock.Now.Truncate();
            var tenantId = GetCurrentTenantOrCrash();
            var user = await _userManager.GetUserOrNullAsync(AbpSession.ToUserIdentifier());
            // The DbContext of the current unit of work is used directly so that tracked changes
            // to several tables are written together by the single SaveChangesAsync at the end.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var alert = await cntx.SosAlert.FirstOrDefaultAsync(x => x.Id == input.Id);
            // The alert is loaded by Id alone and then checked against the tenant, so an alert of
            // another tenant gets the same not-found error as a missing one.
            if (alert is null || alert.TenantId != tenantId) { throw new UserFriendlyException(L("SosAlert.Msg.NotFound")); }
            var alertClobData = await cntx.SosAlertClobData.FirstOrDefaultAsync(x => x.AlertId == alert.Id);
            // Closing needs both a present opinion and a qualification other than Default;
            // anything else on an alert that already has TreatedOnUtc is a reopening. Example:
            // opinion present, qualification Default, alert treated earlier gives isclosing false
            // and isreopening true; with the alert untreated both are false and only opinion and
            // qualification changes are recorded.
            var isclosing = input.Opinion.IsPresent() && input.Qualification != SosAlertQualification.Default;
            var isreopening = (!isclosing && alert.TreatedOnUtc.HasValue);
            // This stripped copy, with tags and &nbsp; removed, is used only in the case's text
            // log. The alert and case records store input.Opinion unchanged.
            var opinion = input.Opinion.IsPresent() ? Regex.Replace(input.Opinion, @"<[^>]+>|&nbsp;", "").Trim() : null;

            // Alerts grouped in a case (CaseNumber above zero) are treated as a unit: the same
            // opinion, qualification and closing state are pushed to every other alert of the case
            // and to the case record before the alert itself is handled below.
            if (alert.CaseNumber is long cnum and > 0)
            {
                var soscase = await cntx.SosCase.FirstOrDefaultAsync(x => x.CaseNo == alert.CaseNumber && x.TenantId == alert.TenantId);
                // A closed case raises the same error as a missing one, so no alert of a closed
                // case can be treated through this method, to reopen it or otherwise.
                if (soscase is null || soscase.ClosedOnUtc.HasValue) { throw new UserFriendlyException(L("SosCase.Msg.NotFound")); }
                // The current alert is excluded here because it is updated separately in the block
                // below, the same way as an alert that has no case.
                var casealerts = await cntx.SosAlert.Where(x => x.CaseNumber == soscase.CaseNo && x.TenantId == tenantId && x.Id != alert.Id).ToListAsync();
                foreach (var alrt in casealerts)
                {
                    var caclob = await cntx.SosAlertClobData.FirstOrDefaultAsync(x => x.AlertId == alrt.Id);
                    var oldopinion = caclob?.Opinion;
                    // Ordinal comparison means any change, even in letter case or markup, counts
                    // as a new opinion and is logged with the old and new values; a null old
                    // opinion against a null input counts as equal and logs nothing.
                    if (!string.Equals(oldopinion, input.Opinion, StringComparison.Ordinal))
                    {
                        cntx.SosAlertSystemLog.Add(new()
                        {
                            TenantId = alrt.TenantId,
                            AlertId = alrt.Id,
                            LogKind = "OpinionChanged",
                            LogData = L("SosAlert.SystemLog.Treatment.OpinionChanged", oldopinion, input.Opinion)
                        });

                        // Opinions are kept in a separate clob row per alert, so the row is
                        // created the first time an alert receives one.
                        if (caclob is not null)
                        {
                            caclob.Opinion = input.Opinion;
                            cntx.SosAlertClobData.Update(caclob);
                        }
                        else
                        {
                            cntx.SosAlertClobData.Add(new()
                            {
                                AlertId = alrt.Id,
                                TenantId = alrt.TenantId,
                                Opinion = input.Opinion
                            });
                        }
                    }

                    // Both qualification names are localized through the
                    // SosAlertQualification.<name> keys before being written into the log text.
                    if (alrt.Qualification != input.Qualification)
                    {
                        cntx.SosAlertSystemLog.Add(new()
                        {
                            TenantId = alrt.TenantId,
                            AlertId = alrt.Id,
                            LogKind = "QualificationChanged",
                            LogData = L("SosAlert.SystemLog.Treatment.QualificationChanged", L("SosAlertQualification." + Enum.GetName(alrt.Qualification)), L("SosAlertQualification." + Enum.GetName(input.Qualification)))
                        });
                        alrt.Qualification = input.Qualification;
                    }

                    // The closing or reopening decision comes from the current alert's state, not
                    // from this sibling's, so a sibling that was never treated still gets a
                    // Reopened log and cleared treatment fields when the current alert reopens.
                    if (isclosing)
                    {
                        cntx.SosAlertSystemLog.Add(new()
                        {
                            TenantId = alrt.TenantId,
                            AlertId = alrt.Id,
                            LogKind = "Informative",
                            LogData = L("SosAlert.SystemLog.Treatment.Closing")
                        });
                        alrt.TreatedOnUtc = timestamp;
                        alrt.TreatedByUserId = AbpSession.UserId;
                    }
                    else if (isreopening)
                    {
                        cntx.SosAlertSystemLog.Add(new()
                        {
                            TenantId = alrt.TenantId,
                            AlertId = alrt.Id,
                            LogKind = "Informative",
                            LogData = L("SosAlert.SystemLog.Treatment.Reopened")
                        });
                        alrt.TreatedOnUtc = null;
                        alrt.TreatedByUserId = null;
                    }
                    cntx.SosAlert.Update(alrt);
                }

                // The case log is accumulated text: the builder starts from the existing log with
                // capacity twice its length, or 1024 characters when it is empty, and each
                // treatment adds a user line, an opinion line and, when it applies, a closed or
                // reopened line.
                var cntxtlog = new StringBuilder(soscase.SystemLog, soscase.SystemLog.IsPresent() ? soscase.SystemLog.Length * 2 : 1024);
                // When the user is not found the name part becomes a single space.
                cntxtlog.AppendFormat(L("SosCase.SystemLog.UserInfo"), timestamp, user?.Name + " " + user?.Surname);
                cntxtlog.AppendLine();
                // The stripped opinion goes into the text log, while the case's Opinion field
                // below gets the raw input.
                cntxtlog.AppendFormat(L("SosCase.SystemLog.Treatment.Opinion"), timestamp, opinion);
                cntxtlog.AppendLine();
                if (isclosing)
                {
                    cntxtlog.AppendFormat(L("SosCase.SystemLog.Treatment.Closed"), timestamp);
                    cntxtlog.AppendLine();
                }
                else if (isreopening)
                {
                    cntxtlog.AppendFormat(L("SosCase.SystemLog.Treatment.Reopened"), timestamp);
                    cntxtlog.AppendLine();
                }

                soscase.SystemLog = cntxtlog.ToString();
                soscase.Opinion = input.Opinion;
                // Closing the alert closes the case and reopening the alert reopens the case, with
                // the same timestamp and user as the alerts.
                if (isclosing)
                {
                    soscase.ClosedOnUtc = timestamp;
                    soscase.ClosedByUserId = AbpSession.UserId;
                }
                else if (isreopening) { soscase.ClosedOnUtc = null; soscase.ClosedByUserId = null; }
                cntx.SosCase.Update(soscase);
            }

            {
                // This block runs for every alert, with or without a case, and mirrors the
                // per-sibling steps above; the braces keep its variables in their own scope.
                var oldopinion = alertClobData?.Opinion;
                if (!string.Equals(oldopinion, input.Opinion, StringComparison.Ordinal))
                {
                    // Unlike the sibling loop, this opinion log is added through the repository
                    // rather than the DbContext.
                    await _sosAlertSystemLogRepository.InsertAsync(new()
                    {
                        TenantId = alert.TenantId,
                        AlertId = alert.Id,
                        LogKind = "OpinionChanged",
                        LogData = L("SosAlert.SystemLog.Treatment.OpinionChanged", oldopinion, input.Opinion)
                    });

                    if (alertClobData is not null)
                    {
                        alertClobData.Opinion = input.Opinion;
                        cntx.SosAlertClobData.Update(alertClobData);
                    }
                    else
                    {
                        cntx.SosAlertClobData.Add(new()
                        {
                            AlertId = alert.Id,
                            TenantId = alert.TenantId,
                            Opinion = input.Opinion
                        });
                    }
                }

                if (alert.Qualification != input.Qualification)
                {
                    cntx.SosAlertSystemLog.Add(new()
                    {
                        TenantId = alert.TenantId,
                        AlertId = alert.Id,
                        LogKind = "QualificationChanged",
                        LogData = L("SosAlert.SystemLog.Treatment.QualificationChanged", L("SosAlertQualification." + Enum.GetName(alert.Qualification)), L("SosAlertQualification." + Enum.GetName(input.Qualification)))
                    });
                    alert.Qualification = input.Qualification;
                }

                if (isclosing) {
                    cntx.SosAlertSystemLog.Add(new()
                    {
                        TenantId = alert.TenantId,
                        AlertId = alert.Id,
                        LogKind = "Informative",
                        LogData = L("SosAlert.SystemLog.Treatment.Closing")
                    });
                    alert.TreatedOnUtc = timestamp;
                    alert.TreatedByUserId = AbpSession.UserId;
                }
                else if (isreopening)
                {
                    cntx.SosAlertSystemLog.Add(new()
                    {
                        TenantId = alert.TenantId,
                        AlertId = alert.Id,
                        LogKind = "Informative",
                        LogData = L("SosAlert.SystemLog.Treatment.Reopened")
                    });
                    alert.TreatedOnUtc = null;
                    alert.TreatedByUserId = null;
                }
                cntx.SosAlert.Update(alert);
            }

            // Nothing above is written before this call; if any earlier step throws, this save is
            // never reached.
            await CurrentUnitOfWork.SaveChangesAsync();
            // The result is reread through GetAlert so the caller sees the stored state rather
            // than the input.
            return await GetAlert(new EntityDto<long>(input.Id));
        }

        /// <summary>
        /// Start workflow for alert.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SosAlertStartWorkflowDto> StartWorkflowOfAlert(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var user = await _userManager.GetUserOrNullAsync(AbpSession.ToUserIdentifier());
            
            // Find the alert. If the alert is not found then return an error.
            var alert = await _sosAlertRepository.GetAll().Include(p => p.AlertConfiguration).FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (alert is null) { return new(null, false, L("SosAlert.Msg.NotFound")); }

            // The DTO is mapped before any change, so it goes out unchanged with refusal messages
            // and later gets only the workflow instance id copied in.
            var alertdto = ObjectMapper.Map<SosAlertDto>(alert);
            // An alert that already holds a workflow instance id is refused, so each alert carries
            // a single instance.
            if (alert.WorkflowInstanceId.IsPresent()) { return new(alertdto, false, L("SosAlert.Msg.InvalidForStartWorkflow.AlreadyHasWorkflow")); }

            // For an alert inside a case, only the case's original alert may start a workflow; the
            // other alerts of the case are refused.
            if (alert.CaseNumber is long alertcaseno and > 0)
            {
                var soscase = await _sosCaseRepository.FirstOrDefaultAsync(x => x.CaseNo == alert.CaseNumber && x.TenantId == alert.TenantId);
                if (soscase is null) { return new(alertdto, false, L("SosAlert.Msg.InvalidForStartWorkflow.AssociatedCaseNotFound")); }
                if (soscase.OriginalAlertId != alert.Id) { return new(alertdto, false, L("SosAlert.Msg.InvalidForStartWorkflow.NotCaseOriginAlert")); }
            }

            var timestamp = Clock.Now.Truncate();
            try
            {
                (long? OUTratamientoId, long? assignedUserId) = await GetJobDestinationAsync(tenantId, alert);
                // The workflow is described by the alert's configuration and number, and the two
                // endpoints point it back to this alert's treatment and detail pages.
                alert.WorkflowInstanceId = _workflowService.StartWorkflow(new()
                {
                    WorkflowId = alert.AlertConfiguration.WorkflowId,
                    EventId = alert.AlertNo.ToString("N", _intnfi),
                    EventName = alert.AlertConfiguration.Name,
                    EventType = "Sos.Alert",
                    EventSource = "SosModule",
                    EventExpirationDate = alert.ExpirationDate,
                    OUTreatmentId = OUTratamientoId,
                    AssignedUserId = assignedUserId,
                    PersonId = alert.PersonId,
                    TreatmentEndpoint = $"app/sos/alerts/treatment/{alert.Id}",
                    ViewEndpoint = $"app/sos/alerts/details/{alert.Id}",
                });
                await _sosAlertRepository.UpdateAsync(alert);

                // A null instance id means the workflow was not started; the alert is still saved
                // and a failure message is returned below, without a Failure log.
                if (alert.WorkflowInstanceId is not null)
                {
                    await _sosAlertSystemLogRepository.InsertAsync(new()
                    {
                        TenantId = tenantId,
                        AlertId = alert.Id,
                        LogKind = "Informative",
                        LogData = L("SosAlert.SystemLog.AlertWorkflowStarted")
                    });

                    // The extra log is written only when both the treating unit and the assigned
                    // user came back with positive ids.
                    if (OUTratamientoId is long ouid and > 0 && assignedUserId is long uaid and > 0)
                    {
                        await _sosAlertSystemLogRepository.InsertAsync(new()
                        {
                            TenantId = tenantId,
                            AlertId = alert.Id,
                            LogKind = "Informative",
                            LogData = L("SosAlert.SystemLog.AlertWorkflowStarted.OficialCuenta")
                        });
                    }
                }

                await CurrentUnitOfWork.SaveChangesAsync();

                // Only the instance id is copied onto the DTO mapped earlier, so the caller sees
                // whether a workflow was attached.
                alertdto.WorkflowInstanceId = alert.WorkflowInstanceId;
                if (alert.WorkflowInstanceId is null) { return new(alertdto, false, L("SosAlert.SystemLog.AlertWorkflowNotStarted")); }

                return new(alertdto, true, L("SosAlert.Msg.WorkflowStarted"));
            }
            catch (ValidationException valex)
            {
                // A ValidationException thrown in the try block clears any instance id, records a
                // Failure log and saves, and its message is returned to the caller instead of
                // being rethrown.
                alert.WorkflowInstanceId = null;
                await _sosAlertRepository.UpdateAsync(alert);
                await _sosAlertSystemLogRepository.InsertAsync(new()
                {
                    TenantId = tenantId,
                    AlertId = alert.Id,
                    LogKind = "Failure",
                    LogData = L("SosAlert.SystemLog.AlertWorkflowNotStarted")
                });
                await CurrentUnitOfWork.SaveChangesAsync();

                return new(alertdto, false, valex.Message);
            }
        }

        /// <summary>
        /// Update alert attachment.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task UpdateAlertAttachment(SosAlertAttachmentEditInput input)
        {
            // A missing Id is a caller error and is raised as ArgumentException, not as a
            // user-facing message.
            if (input.Id is null) { throw new ArgumentException("Missing required attachment Id."); }

            var tenantId = GetCurrentTenantOrCrash();
            var attach = await _sosAlertAttachmentRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (attach is null) { throw new UserFriendlyException(L("SosAlertAttachment.Msg.NotFound")); }
            // Description and Notes are replaced as given, so null or empty input clears them.
            attach.Description = input.Description;
            attach.Notes = input.Notes;
            await _sosAlertAttachmentRepository.UpdateAsync(attach);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Update case cover.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task UpdateCaseCover(SosCaseCoverEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var soscase = await _sosCaseRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (soscase is null) { throw new UserFriendlyException(L("SosCase.Msg.NotFound")); }
            // Cover is overwritten with the input value, null included, after the case Id has been
            // matched together with the tenant.
            soscase.Cover = input.Cover;
            await _sosCaseRepository.UpdateAsync(soscase);
            await CurrentUnitOfWork.SaveChangesAsync();
        }
    }
}
