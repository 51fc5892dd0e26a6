/*
 * Reporting contract that builds and downloads CheckOne reports and pages the report history. It
 * also returns RiesgoOnline and other-country person lists, and offers host-side variants of
 * history, download and completion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.ChoModule.SearchEngines;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.ChoModule.Reporting;

public interface IChoReportApplicationService
{
    Task<CheckOneReportBuildOutput> BuildCheckOneReport(CheckOneReportBuildInput input);


    Task<FileDto> DownloadCheckOneReport(EntityDto input);
    
    Task<PagedResultDto<CheckOneDto>> GetCheckOneHistory(CheckOneHistoryListInput input);

    /// <summary>
    /// The two search methods both return ROLPersona lists and differ only in their input type.
    /// </summary>
    Task<List<ROLPersona>> SearchRiesgoOnLine(SearchRiesgoOnLineInput input);

    Task<List<ROLPersona>> RequestOnLine(RequestOnLineInput input);

    Task<List<ROLPersona>> GetCheckOneOtrosPaises();
    Task<PagedResultDto<CheckOneDto>> GetCheckOneHistoryHost(CheckOneHistoryListInput input);
    Task<FileDto> DownloadCheckOneReportHost(EntityDto input);
    Task CheckOneHistoryHostComplete(int id, int tenantid);
}
