namespace Peltafen.Compliance.Grids
{
    /// <summary>
    /// The values of a grid setting that its owner may change.
    /// </summary>
    public class GridConfigUpdate
    {
        public long Id { get; set; }

        public string GridID { get; set; }

        public string GridConfigName { get; set; }

        public bool Shared { get; set; }

        public string ColumnsState { get; set; }
    }
}
