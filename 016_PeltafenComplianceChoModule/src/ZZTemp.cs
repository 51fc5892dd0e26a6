// TEMPORARY (cho): until base013 answers the REQUEST; to be deleted.
using System.Collections.Generic;
namespace Peltafen.Compliance.Grids
{
    public class GridConfigColumnDto { public string colId { get; set; } public bool hide { get; set; } public string sort { get; set; } public int? sortIndex { get; set; } public string ColName { get; set; } public string HeaderName { get; set; } public string RealColName { get; set; } }
    public static class ZZTempExt { public static List<GridConfigColumnDto> GetColumns(this IGridConfigManager m, Abp.UserIdentifier u, long id) => null; }
}
