/*
 * Accepts a file upload for a tenant's alert attachment and stores its bytes as a binary object.
 * It then either points an existing attachment at the new file or creates a new attachment. The
 * upload is checked first, then the file is saved, then the attachment record is changed, and
 * finally the unit of work is saved. Any failure is logged and rethrown.
 */
using Abp.AspNetCore.Mvc.Authorization;
using Abp.Domain.Repositories;
using Abp.IO.Extensions;
using Abp.MultiTenancy;
using Abp.UI;
using Abp.Web.Models;
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.Web.Controllers
{
    /// <summary>
    /// Callers need the Sos.Tenant permission, and the action only runs on the tenant side.
    /// </summary>
    [AbpMvcAuthorize("Sos.Tenant")]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class AlertsController : ComplianceControllerBase
    {
        private readonly IBinaryObjectManager _binaryObjectManager;
        private readonly IRepository<SosAlertAttachment, long>  _alertAttachmentRepository;

        public AlertsController(
            IBinaryObjectManager binaryObjectManager,
            IRepository<SosAlertAttachment, long> alertAttachmentRepository)
        {
            _binaryObjectManager = binaryObjectManager;
            _alertAttachmentRepository = alertAttachmentRepository;
        }
        [HttpPost]
        [DisableRequestSizeLimit]
        public async Task<JsonResult> UploadAlertAttachment([FromForm]SosAlertAttachmentEditInput input, [FromForm]IFormFile file)
        {
            try
            {
                if (file == null)
                {
                    throw new UserFriendlyException(L("File_Empty_Error"));
                }

                // The limit is 1048576 × 100 = 104,857,600 bytes, so a file of exactly that size
                // passes and one byte more is refused.
                if (file.Length > 1048576 * 100) //100 MB
                {
                    throw new UserFriendlyException(L("File_SizeLimit_Error"));
                }
                // The two errors above are worded with the localization source in effect before
                // this line, while the not-found error below uses the Sos source.
                LocalizationSourceName = "Sos";
                using (Stream stream = file.OpenReadStream())
                {
                    // The whole upload is held in memory as one array before it is stored.
                    byte[] fileBytes = stream.GetAllBytes();
                    var binaryObject = new BinaryObject(AbpSession.TenantId, fileBytes, file.FileName);
                    // The new binary object is saved before the attachment lookup, so an unknown
                    // Id only fails after the file has been written.
                    await _binaryObjectManager.SaveAsync(binaryObject);
                    if (input.Id.HasValue)
                    {
                        // Matching on the session tenant as well as the Id means an Id from
                        // another tenant is treated as not found.
                        var attachment = await _alertAttachmentRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == AbpSession.TenantId);
                        if (attachment == null)
                        {
                            throw new UserFriendlyException(L("AlertAttachment.Msg.NotFound"));
                        }
                        // The record is pointed at the new file and saved before the replaced
                        // file is deleted: the attachment requires its binary object, so the old
                        // one cannot go while the record still refers to it.
                        var replacedBinaryObjectId = attachment.BinaryObjectId;
                        attachment.Description = input.Description;
                        attachment.Notes = input.Notes;
                        attachment.BinaryObjectId = binaryObject.Id;
                        await _alertAttachmentRepository.UpdateAsync(attachment);
                        await CurrentUnitOfWork.SaveChangesAsync();
                        await _binaryObjectManager.DeleteAsync(replacedBinaryObjectId);
                    }
                    else
                    {
                        // Without an Id a new attachment is created, and TenantId.Value throws if
                        // the session carries no tenant.
                        await _alertAttachmentRepository.InsertAsync(new SosAlertAttachment
                        {
                            AlertId = input.AlertId,
                            BinaryObjectId = binaryObject.Id,
                            Description = input.Description,
                            Notes = input.Notes,
                            TenantId = AbpSession.TenantId.Value
                        });
                    }
                    // In the insert branch this is the only save; in the update branch it runs
                    // again after the old file has been deleted.
                    await CurrentUnitOfWork.SaveChangesAsync();
                    // An empty AjaxResponse tells the client the upload succeeded and returns no
                    // data.
                    return Json(new AjaxResponse());
                }
            }
            catch (Exception ex)
            {
                // Any exception is passed on so the unit of work is rolled back and the framework
                // builds the error response and status code.
                Logger.Error(ex.Message, ex);
                throw;
            }
        }
    }
}
