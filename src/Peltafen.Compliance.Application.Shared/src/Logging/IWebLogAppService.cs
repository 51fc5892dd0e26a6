/*
 * Returns the latest web logs as an output DTO, or offers them for download as a FileDto. Both
 * calls are synchronous.
 */
using Abp.Application.Services;
using Abp.Dependency;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Logging.Dto;

namespace Peltafen.Compliance.Logging
{
    public interface IWebLogAppService : IApplicationService, ITransientDependency
    {
        GetLatestWebLogsOutput GetLatestWebLogs();

        FileDto DownloadWebLogs();
    }
}
