namespace Peltafen.Compliance.Auditing
{
    /// <summary>
    /// One block of the auditing dashboard, with a link to its page and its figures.
    /// </summary>
    public class Listing
    {
        public string Caption { get; set; }

        public string Legend { get; set; }

        public string Icon { get; set; }

        public string Route { get; set; }

        public ListItemCollection Items { get; set; } = new ListItemCollection();
    }
}
