using System.Collections.Generic;
using System.Threading.Tasks;
using Abp;

namespace Peltafen.Compliance.Grids
{
    /// <summary>
    /// A user's grid settings: the user reads his own and the shared ones of his tenant, and
    /// changes only his own.
    /// </summary>
    public interface IGridConfigManager
    {
        Task<GridConfig> Create(UserIdentifier user, GridConfig gridConfig);

        Task<GridConfig> Update(UserIdentifier user, GridConfigUpdate gridConfig);

        Task Delete(UserIdentifier user, long id);

        Task Share(UserIdentifier user, long id, bool share);

        GridConfig Read(UserIdentifier user, long id);

        Task<GridConfig> Duplicate(UserIdentifier user, long id);

        /// <summary>
        /// The columns of a setting the user can see, as saved in its ColumnsState (none when it
        /// has no saved state).
        /// </summary>
        List<GridConfigColumnDto> GetColumns(UserIdentifier user, long id);
    }
}
