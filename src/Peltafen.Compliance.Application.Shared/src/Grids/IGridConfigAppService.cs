/*
 * Declares create, read, update and delete of grid configurations by long id. It also toggles
 * sharing with a bool and exports a user's configurations to Excel as a FileDto.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using Peltafen.Compliance.Grids.Dto;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Grids
{
    /// <summary>
    /// Peltafen.Compliance.Grids.IGridConfigAppService
    /// </summary>
    public interface IGridConfigAppService : IApplicationService, ITransientDependency
    {
        Task<GridConfigDto> Create(
            GridConfigCreateDto input
            );

        Task Share(long id, bool share);

        /// <summary>
        /// Read is the only synchronous member.
        /// </summary>
        GridConfigDto Read(long id);

        Task<GridConfigDto> Update(
            GridConfigUpdateDto input
            );

        Task Delete(long id);

        Task<FileDto> GetUserConfigsToExcel(GridConfigListFilterDto input);
    }
}
