/*
 * Declares the operations on repositories and their columns, and on description types and their
 * items, each with CreateOrUpdate, Delete by EntityDto and a fetch for editing. All are
 * asynchronous except GetRepositorios, which returns an unpaged ListResultDto directly.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.GddModule.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Gdd data repositories with their columns, and the description types with their items.
    /// </summary>
    public interface IRepositorioAppService : IApplicationService
    {
        Task<ItemDescripcionDto> CreateOrUpdateItemDescripcion(ItemDescripcionEditInput input);

        Task DeleteItemDescripcion(EntityDto input);

        Task<ItemDescripcionDto> GetItemDescripcionForEdit(EntityDto input);

        Task<PagedResultDto<ItemDescripcionDto>> GetItemsDescripcion(ItemsDescripcionInput input);

        Task<RepositorioDto> CreateOrUpdateRepositorio(RepositorioEditInput input);

        Task DeleteRepositorio(EntityDto input);

        Task<RepositorioDto> GetRepositorio(EntityDto input);

        /// <summary>
        /// Returns RepositorioEditOutput, which carries the repository together with its columns;
        /// GetRepositorio returns only the RepositorioDto. Columns have no list call of their own.
        /// </summary>
        Task<RepositorioEditOutput> GetRepositorioForEdit(EntityDto input);

        ListResultDto<RepositorioDto> GetRepositorios(RepositoriosInput input);

        Task<RepositorioColumnaDto> CreateOrUpdateRepositorioColumna(RepositorioColumnaEditInput input);

        Task DeleteRepositorioColumna(EntityDto input);

        Task<RepositorioColumnaDto> GetRepositorioColumnaForEdit(EntityDto input);

        Task<TipoDescripcionDto> CreateOrUpdateTipoDescripcion(TipoDescripcionEditInput input);

        Task DeleteTipoDescripcion(EntityDto input);

        Task<TipoDescripcionEditOutput> GetTipoDescripcionForEdit(EntityDto input);

        Task<PagedResultDto<TipoDescripcionDto>> GetTiposDescripcion(TiposDescripcionInput input);

        /// <summary>
        /// Takes empresaId as a long, although the DTOs keep EmpresaId as an int, and returns an
        /// unpaged list.
        /// </summary>
        Task<ListResultDto<TipoDescripcionDto>> GetTiposDescripcionPorEmpresa(long empresaId);
    }
}
