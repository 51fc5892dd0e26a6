/*
 * Manages alert attachments and the forced closure of alerts for the current tenant. Customer
 * documents can be attached to alerts, and attachments can be listed, read, downloaded and
 * deleted. Each method first gets the tenant through GetCurrentTenantOrCrash, and most lookups
 * filter on that tenant id. A missing record ends the call with a UserFriendlyException carrying a
 * localized message key. Writes go through the repositories and are flushed by
 * CurrentUnitOfWork.SaveChangesAsync. ForceAlertsClosure also writes SosAlertClobData rows through
 * the unit of work's DbContext, so those rows are saved by the same final save.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.People;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Timing;
using Peltafen.Compliance.Workflows;
using Peltafen.Compliance.SosModule.Cases;

namespace Peltafen.Compliance.SosModule.Alerts
{
  [MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
  [AbpAuthorize("Sos.Tenant")]
  public partial class SosAlertApplicationService : SosApplicationServiceBase, ISosAlertApplicationService
  {
    private readonly IWebHostEnvironment _hostingEnvironment;
    private readonly ITimeZoneService _timeZoneService;
    private readonly IBinaryObjectManager _binaryObjectManager;
    private readonly ITempFileCacheManager _tempFileCacheManager;
    private readonly UserManager _userManager;
    private readonly WorkflowService _workflowService;
    private readonly TaskStatusService _taskStatusService;
    private readonly IRepository<UserOrganizationUnit, long> _userOrganizationUnitsRepository;
    private readonly IRepository<OrganizationUnitDetails, long> _organizationUnitDetailsRepository;
    private readonly IRepository<Person, long> _personRepository;
    private readonly IRepository<Customer, long> _customerRepository;
    private readonly IRepository<CustomerDocument, long> _customerDocumentRepository;
    private readonly IRepository<SosCuentaPerson, long> _sosCuentaPersonRepository;
    private readonly IRepository<SosAlert, long> _sosAlertRepository;
    private readonly IRepository<SosAlertAttachment, long> _sosAlertAttachmentRepository;
    private readonly IRepository<SosAlertSystemLog, long> _sosAlertSystemLogRepository;
    private readonly IRepository<SosCase, long> _sosCaseRepository;
    /// <summary>
    /// Backing value for _intnfi. It stays null until the property is first read.
    /// </summary>
    private System.Globalization.NumberFormatInfo _intnfiValue;
    private Dictionary<string, DataSet[]> _dataSetCache;

    public SosAlertApplicationService(
      IWebHostEnvironment hostingEnvironment,
      ITimeZoneService timeZoneService,
      IBinaryObjectManager binaryObjectManager,
      ITempFileCacheManager tempFileCacheManager,
      UserManager userManager,
      WorkflowService workflowService,
      TaskStatusService taskStatusService,
      IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository,
      IRepository<OrganizationUnitDetails, long> organizationUnitDetailsRepository,
      IRepository<Person, long> personRepository,
      IRepository<Customer, long> customerRepository,
      IRepository<CustomerDocument, long> customerDocumentRepository,
      IRepository<SosCuentaPerson, long> sosCuentaPersonRepository,
      IRepository<SosAlert, long> sosAlertRepository,
      IRepository<SosAlertAttachment, long> sosAlertAttachmentRepository,
      IRepository<SosAlertSystemLog, long> sosAlertSystemLogRepository,
      IRepository<SosCase, long> sosCaseRepository)
    {
      _hostingEnvironment = hostingEnvironment;
      _timeZoneService = timeZoneService;
      _binaryObjectManager = binaryObjectManager;
      _tempFileCacheManager = tempFileCacheManager;
      _userManager = userManager;
      _workflowService = workflowService;
      _taskStatusService = taskStatusService;
      _userOrganizationUnitsRepository = userOrganizationUnitRepository;
      _organizationUnitDetailsRepository = organizationUnitDetailsRepository;
      _personRepository = personRepository;
      _customerRepository = customerRepository;
      _customerDocumentRepository = customerDocumentRepository;
      _sosCuentaPersonRepository = sosCuentaPersonRepository;
      _sosAlertRepository = sosAlertRepository;
      _sosAlertAttachmentRepository = sosAlertAttachmentRepository;
      _sosAlertSystemLogRepository = sosAlertSystemLogRepository;
      _sosCaseRepository = sosCaseRepository;
    }

    /// <summary>
    /// Integer number format using the localized group and decimal separators, with no decimal
    /// digits. Built on first use: the LocalizationManager is set after the constructor runs.
    /// </summary>
    private System.Globalization.NumberFormatInfo _intnfi => _intnfiValue ??= new System.Globalization.NumberFormatInfo
    {
      NumberDecimalDigits = 0,
      NumberGroupSeparator = LocalizationManager.GetString("Globals", "Fmt.NumberGroupSeparator"),
      NumberDecimalSeparator = LocalizationManager.GetString("Globals", "Fmt.NumberDecimalSeparator"),
    };

    /// <summary>
    /// Attaches a customer document to an alert, or updates an existing attachment's description
    /// and notes when input.Id is set. The document, alert, customer and ownership are validated in
    /// that order before anything is written. The new attachment reuses the document's
    /// BinaryObjectId instead of copying the bytes.
    /// </summary>
    [HttpPost]
    public async Task AttachOrUpdateCustomerDocument(SosAlertAttachmentEditInput input)
    {
      var tenantId = GetCurrentTenantOrCrash();
      // The binary object is included so the check below can reject a document that has no stored
      // content.
      var document = await _customerDocumentRepository
        .GetAll()
        .AsNoTracking()
        .Include(x => x.BinaryObject)
        .FirstOrDefaultAsync(x => x.Id == input.CustomerDocumentId && x.TenantId == tenantId);
      if (document is null)
      {
        throw new UserFriendlyException(L("SosAlertApplicationService.Msg.CustomerDocument.NotFound"));
      }

      if (document.BinaryObject is null)
      {
        throw new UserFriendlyException(L("SosAlertApplicationService.Msg.CustomerDocument.DocumentWithoutBinaryObject"));
      }

      var alert = await _sosAlertRepository
        .GetAll()
        .AsNoTracking()
        .FirstOrDefaultAsync(x => x.Id == input.AlertId && x.TenantId == tenantId);
      if (alert is null)
      {
        throw new UserFriendlyException(L("SosAlertApplicationService.Msg.Alert.NotFound"));
      }

      // The customer is found through the alert's person, not through the document. The ownership
      // check below compares against it.
      var customer = await _customerRepository
        .GetAll()
        .AsNoTracking()
        .FirstOrDefaultAsync(x => x.PersonId == alert.PersonId && x.TenantId == alert.TenantId);
      if (customer is null)
      {
        throw new UserFriendlyException(L("SosAlertApplicationService.Msg.Customer.NotFound"));
      }

      // Rejects a document that belongs to a different customer. An alert can therefore only carry
      // documents of the person it was raised for.
      if (document.CustomerId != customer.Id)
      {
        throw new UserFriendlyException(L("SosAlertApplicationService.Msg.CustomerDocument.CustomerMissmatch"));
      }

      // Update path. The duplicate check excludes this attachment itself, so saving it again is
      // allowed. Another attachment on the same alert with the same binary object is rejected.
      // Only Description and Notes change; the attachment's alert and binary object stay as they
      // were.
      if (input.Id.HasValue)
      {
        var duplicateAlertAttachment = await _sosAlertAttachmentRepository
          .GetAll()
          .AnyAsync(x => x.Id != input.Id && x.AlertId == alert.Id && x.BinaryObjectId == document.BinaryObjectId);
        if (duplicateAlertAttachment)
        {
          throw new UserFriendlyException(L("SosAlertApplicationService.Msg.AlertAttachment.Duplicated"));
        }

        // Loaded with tracking, unlike the reads above, so the edits are persisted by UpdateAsync
        // and the save.
        var attachment = await _sosAlertAttachmentRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
        if (attachment is null)
        {
          throw new UserFriendlyException(L("SosAlertAttachment.Msg.NotFound"));
        }

        attachment.Description = input.Description;
        attachment.Notes = input.Notes;

        await _sosAlertAttachmentRepository.UpdateAsync(attachment);
      }
      else
      {
        // Insert path. Any attachment on this alert that already points to the document's binary
        // object is a duplicate.
        var duplicateAlertAttachment = await _sosAlertAttachmentRepository
          .GetAll()
          .AnyAsync(x => x.AlertId == alert.Id && x.BinaryObjectId == document.BinaryObjectId);
        if (duplicateAlertAttachment)
        {
          throw new UserFriendlyException(L("SosAlertApplicationService.Msg.AlertAttachment.Duplicated"));
        }

        await _sosAlertAttachmentRepository.InsertAsync(
          new SosAlertAttachment
          {
            TenantId = tenantId,
            AlertId = alert.Id,
            BinaryObjectId = document.BinaryObjectId.Value,
            Description = input.Description,
            Notes = input.Notes,
            ExternalIdentifier = new GenericIdentifier("CustomerDocument", document.Id.ToString()).ToString(),
          })
          ;
      }

      // save now...
      await CurrentUnitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Permanently removes an attachment. Its binary object is also deleted, but only when the
    /// attachment owns that object, meaning its ExternalIdentifier is blank.
    /// </summary>
    [HttpPost]
    public async Task DeleteAlertAttachment(EntityDto<long> input)
    {
      var tenantId = GetCurrentTenantOrCrash();
      var attachment = await _sosAlertAttachmentRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (attachment is null)
      {
        throw new UserFriendlyException(L("SosAlertAttachment.Msg.NotFound"));
      }

      try
      {
        // Saving right after the hard delete makes any database error surface inside this try. The
        // binary object is only touched after the attachment row is gone.
        await _sosAlertAttachmentRepository.HardDeleteAsync(attachment);
        await CurrentUnitOfWork.SaveChangesAsync();

        // Attachments created by AttachOrUpdateCustomerDocument always set ExternalIdentifier, so
        // their shared binary objects are never deleted here.
        if (string.IsNullOrWhiteSpace(attachment.ExternalIdentifier))
        {
          // the binary object belongs to this attachment only, so delete it.

          try
          {
            // A failure here is swallowed, so the attachment stays deleted even when its binary
            // object remains.
            await _binaryObjectManager.DeleteAsync(attachment.BinaryObjectId);
          }
          catch
          {
            // don't throw it.
          }
        }
      }
      catch (DbUpdateException dbuex)
      {
        // On a constraint violation, the attachment is passed to DeleteAsync before the exception
        // is rethrown. Other DbUpdateExceptions are rethrown without that step.
        if (dbuex.IsConstraintException())
        {
          await _sosAlertAttachmentRepository.DeleteAsync(attachment);
        }

        // rethrow now...
        dbuex.ReThrow();
      }

    }

    /// <summary>
    /// Requires an extra permission. Each selected, untreated alert of the tenant gets the
    /// following: its workflow is force-closed, its case and the case's other alerts are closed
    /// once, and the alert itself is marked treated with a forced closure reason. Ids that are not
    /// found for the tenant are ignored.
    /// </summary>
    [HttpPost]
    [AbpAuthorize("Sos.Tenant.Management.AlertForceClosure")]
    public async Task ForceAlertsClosure(SosAlertForceClosureEditInput input)
    {

      // An empty selection is a caller error, not a user-facing message.
      if (input.AlertIds.Length == 0)
      {
        throw new ArgumentException($"{nameof(input)}.{nameof(input.AlertIds)} is empty.");
      }

      // SosAlertClobData has no repository here, so it is reached through the DbContext of the
      // current unit of work. Its changes are saved together with the repository changes at the
      // end.
      var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
      // One timestamp is shared by every alert, case and log entry written in this call.
      var timestamp = Clock.Now.Truncate();
      var tenantId = GetCurrentTenantOrCrash();
      // The user can be null, in which case the case log gets a blank name.
      var user = await _userManager.GetUserOrNullAsync(AbpSession.ToUserIdentifier());

      var alerts = await _sosAlertRepository
        .GetAll()
        .Where(x => x.TenantId == tenantId && input.AlertIds.Contains(x.Id))
        .ToListAsync()
        ;

      // Holds the case numbers already closed in this call. Example: alerts 10 and 11 are both in
      // case 7. Handling alert 10 closes case 7 and adds 7 here. Alert 11 is loaded as a sibling
      // and stamped through the same tracked instance, so the loop later skips it because it is
      // already treated.
      var casesprocessed = new HashSet<long>(32);

      foreach (var alert in alerts)
      {
        // Alerts that were already treated are left untouched, along with their workflow and case.
        if (!alert.TreatedOnUtc.HasValue)
        {
          // The workflow log is written before the external closure call.
          if (alert.WorkflowInstanceId.IsPresent())
          {
            await _sosAlertSystemLogRepository
              .InsertAsync(
                new SosAlertSystemLog
                {
                  TenantId = tenantId,
                  AlertId = alert.Id,
                  LogKind = "Informative",
                  LogData = L("SosAlert.SystemLog.ForcedClosure.Workflow"),
                });

            await _workflowService
              .ForceClosureAsync(
                new ForceClosure(alert.WorkflowInstanceId, input.ForceClosureReason));
          }

          // CaseNumber is nullable. A null or zero case number compares false, so alerts without a
          // case skip this block.
          if (alert.CaseNumber > 0 && !casesprocessed.Contains(alert.CaseNumber.Value))
          {
            var soscase = await _sosCaseRepository.FirstOrDefaultAsync(x => x.CaseNo == alert.CaseNumber && x.TenantId == tenantId);
            if (soscase is null)
            {
              // Throwing here ends the call before the final SaveChangesAsync is reached.
              throw new UserFriendlyException(L("SosCase.Msg.NotFound"));
            }

            // The current alert is excluded because it is closed after this block. The query does
            // not filter on TreatedOnUtc, so already-treated siblings are stamped again.
            var alertsToClose = await _sosAlertRepository
              .GetAll()
              .Where(x => x.CaseNumber == soscase.CaseNo && x.TenantId == tenantId && x.Id != alert.Id)
              .ToListAsync();

            foreach (var casealert in alertsToClose)
            {
              casealert.TreatedOnUtc = timestamp;
              casealert.TreatedByUserId = AbpSession.UserId;
              casealert.ForcedClosure = true;
              await _sosAlertRepository.UpdateAsync(casealert);

              // Each alert keeps its closure reason in a SosAlertClobData row, which is created if
              // the alert has none yet.
              var info = await cntx.SosAlertClobData.FirstOrDefaultAsync(x => x.AlertId == casealert.Id);
              if (info is not null)
              {
                info.ForcedClosureReason = input.ForceClosureReason;
                cntx.SosAlertClobData.Update(info);
              }
              else
              {
                cntx.SosAlertClobData.Add(
                  new SosAlertClobData
                  {
                    AlertId = casealert.Id,
                    TenantId = tenantId,
                    ForcedClosureReason = input.ForceClosureReason,
                  });
              }

              await _sosAlertSystemLogRepository
                .InsertAsync(
                  new SosAlertSystemLog
                  {
                    TenantId = casealert.TenantId,
                    AlertId = casealert.Id,
                    LogKind = "Informative",
                    LogData = L("SosAlert.SystemLog.ForcedClosure"),
                  });
            }

            // The builder starts from the case's existing log. Its capacity is double the log's
            // length, or 1024 when there is no log. Example: a 300-character log gives a capacity
            // of 600.
            var sb = new StringBuilder(
              soscase.SystemLog,
              soscase.SystemLog.IsPresent() ? soscase.SystemLog.Length * 2 : 1024
            );

            // Two localized lines are appended: the user and time, then the forced closure notice
            // with the same timestamp.
            sb.AppendFormat(
              L("SosCase.SystemLog.UserInfo"),
              timestamp,
              $"{user?.Name} {user?.Surname}");
            sb.AppendLine();

            sb.AppendFormat(L("SosCase.SystemLog.ForcedClosure"), timestamp);
            sb.AppendLine();

            soscase.SystemLog = sb.ToString();
            soscase.ClosedOnUtc = timestamp;
            soscase.ClosedByUserId = AbpSession.UserId;
            soscase.ForcedClosure = true;
            soscase.ForcedClosureReason = input.ForceClosureReason;

            await _sosCaseRepository.UpdateAsync(soscase);
            // Recording the case number keeps later alerts of the same case from closing it a
            // second time.
            casesprocessed.Add(soscase.CaseNo);
          }

          // The selected alert is closed after its case, with the same stamp, flag and reason as
          // its siblings.
          alert.TreatedOnUtc = timestamp;
          alert.TreatedByUserId = AbpSession.UserId;
          alert.ForcedClosure = true;
          await _sosAlertRepository.UpdateAsync(alert);

          var info1 = await cntx.SosAlertClobData.FirstOrDefaultAsync(x => x.AlertId == alert.Id);
          if (info1 is not null)
          {
            info1.ForcedClosureReason = input.ForceClosureReason;
            cntx.SosAlertClobData.Update(info1);
          }
          else
          {
            cntx.SosAlertClobData.Add(
              new SosAlertClobData
              {
                AlertId = alert.Id,
                TenantId = tenantId,
                ForcedClosureReason = input.ForceClosureReason,
              });
          }

          await _sosAlertSystemLogRepository
            .InsertAsync(
              new SosAlertSystemLog
              {
                TenantId = alert.TenantId,
                AlertId = alert.Id,
                LogKind = "Informative",
                LogData = L("SosAlert.SystemLog.ForcedClosure"),
              });
        }

      }

      // A single save persists every alert, case, clob row and log entry together.
      await CurrentUnitOfWork.SaveChangesAsync();

    }

    [HttpGet]
    public async Task<SosAlertDto> GetAlert(EntityDto<long> input)
    {
      var tenantId = GetCurrentTenantOrCrash();
      var alert = await _sosAlertRepository
        .GetAll()
        .AsNoTracking()
        .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (alert is null)
      {
        throw new UserFriendlyException(L("SosAlert.Msg.NotFound"));
      }

      return ObjectMapper.Map<SosAlertDto>(alert);
    }

    /// <summary>
    /// Copies the attachment's bytes into the temporary file cache under the new FileDto's token
    /// and returns the DTO. The client then downloads the file with that token.
    /// </summary>
    [HttpGet]
    public async Task<FileDto> GetAlertAttachmentFileDto(EntityDto<long> input)
    {
      var tenantId = GetCurrentTenantOrCrash();
      var attachment = await _sosAlertAttachmentRepository
        .GetAll()
        .AsNoTracking()
        .Include(p => p.BinaryObject)
        .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (attachment is null)
      {
        throw new UserFriendlyException(L("SosAlertAttachment.Msg.NotFound"));
      }

      // The file name comes from the binary object's Description, and the content type is always
      // generic binary.
      var fileDto = new FileDto(attachment.BinaryObject.Description, "application/octet-stream");

      _tempFileCacheManager.SetFile(fileDto.FileToken, attachment.BinaryObject.Bytes);

      return fileDto;
    }

    [HttpGet]
    public async Task<SosAlertAttachmentDto> GetAlertAttachmentForEdit(EntityDto<long> input)
    {
      var tenantId = GetCurrentTenantOrCrash();
      var attachmentForEdit = await _sosAlertAttachmentRepository
        .GetAll()
        .AsNoTracking()
        .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
      if (attachmentForEdit is null)
      {
        throw new UserFriendlyException(L("SosAlertAttachment.Msg.NotFound"));
      }

      // ok...
      return ObjectMapper.Map<SosAlertAttachmentDto>(attachmentForEdit);
    }

    /// <summary>
    /// Confirms the alert belongs to the tenant, then lists its attachments by alert id. An alert
    /// with no attachments gives an empty array.
    /// </summary>
    [HttpGet]
    public async Task<SosAlertAttachmentDto[]> GetAlertAttachments(long alertId)
    {
      var tenantId = GetCurrentTenantOrCrash();
      var alert = await _sosAlertRepository
        .GetAll()
        .AsNoTracking()
        .FirstOrDefaultAsync(x => x.Id == alertId && x.TenantId == tenantId);
      if (alert is null)
      {
        throw new UserFriendlyException(L("SosAlert.Msg.NotFound"));
      }

      var attachments = await _sosAlertAttachmentRepository
        .GetAll()
        .AsNoTracking()
        .Where(x => x.AlertId == alert.Id)
        .ToArrayAsync();

      return ObjectMapper.Map<SosAlertAttachmentDto[]>(attachments);
    }

  }

}
