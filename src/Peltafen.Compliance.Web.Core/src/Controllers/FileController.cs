using Abp.AspNetCore.Mvc.Authorization;
using Abp.Auditing;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.Web.Controllers
{
    /// <summary>
    /// Hands out the files that app services leave in the temporary file cache: they answer with
    /// a <see cref="FileDto"/> whose token the client brings here (/File/DownloadTempFile).
    /// </summary>
    [AbpMvcAuthorize]
    public class FileController : ComplianceControllerBase
    {
        private readonly ITempFileCacheManager _tempFileCacheManager;

        public FileController(ITempFileCacheManager tempFileCacheManager)
        {
            _tempFileCacheManager = tempFileCacheManager;
        }

        [DisableAuditing]
        public ActionResult DownloadTempFile(FileDto file)
        {
            var fileBytes = _tempFileCacheManager.GetFile(file.FileToken);
            if (fileBytes == null)
            {
                return NotFound();
            }

            return File(fileBytes, file.FileType ?? "application/octet-stream", file.FileName);
        }
    }
}
