namespace Peltafen.Compliance.Grids
{
    /// <summary>
    /// The saved state of one column of a grid setting, as the grid writes it (colId, hide, sort,
    /// sortIndex), plus the names a report fills in for it.
    /// </summary>
    public class GridConfigColumnDto
    {
        public string colId { get; set; }

        public bool hide { get; set; }

        public string sort { get; set; }

        public int? sortIndex { get; set; }

        public string ColName { get; set; }

        public string HeaderName { get; set; }

        public string RealColName { get; set; }
    }
}
