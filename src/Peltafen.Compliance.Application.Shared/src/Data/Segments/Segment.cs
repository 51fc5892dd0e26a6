using Peltafen.Compliance.Data.Query;

namespace Peltafen.Compliance.Data.Segments
{
    /// <summary>
    /// A segment represent named reusable query predicate.
    /// </summary>
    public class Segment
    {
        /// <summary>
        /// Stores only an explicit display name; the getter supplies a fallback.
        /// </summary>
        private string _displayName;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the display name.  Returns name when not set.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // A blank display name falls back to Name, so DisplayName is null only when both
                // are unset.
                return !string.IsNullOrWhiteSpace(_displayName) ? _displayName : Name;
            }
            set { _displayName = value; }
        }

        /// <summary>
        /// Separated by a semi colon the categories of where this segement belongs to, usefull to group the segmets.
        /// </summary>
        public string Categories { get; set; }

        /// <summary>
        /// Gets or sets the query statement.
        /// </summary>
        public SelectStatement Statement { get; set; }

        /// <summary>
        /// Retorna a representaçao em string no formato Name = Name, DisplayName = DisplayName
        /// </summary>
        public override string ToString()
        {
            // Uses the resolved DisplayName, so unset display names print the Name twice.
            return "Name = " + this.Name + ", DisplayName = " + this.DisplayName;
        }
    }
}
