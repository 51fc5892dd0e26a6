using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Auditing
{
    /// <summary>
    /// One figure of a <see cref="Listing"/>, already formatted for display.
    /// </summary>
    public class ListItem
    {
        public string Caption { get; set; }

        public string Legend { get; set; }

        public string Icon { get; set; }

        public string Value { get; set; }
    }

    public class ListItemCollection : Collection<ListItem>
    {
    }
}
