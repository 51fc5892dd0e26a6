/*
 * Contract to read one CheckOne result by id, query filtered results as a grid, and export
 * filtered results as a file.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.ChoModule;
public interface IChoAppService : IApplicationService, ITransientDependency
{
    Task<CheckOneDto> Read(long id);
    Task<CheckOneGridResult> GetInformation(CheckOneDtoFilter filter);
    Task<FileDto> ExportInformation(CheckOneExportDtoFilter filter);
}
