namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents a repository column option.
    /// </summary>
    public class RepositoryColumnOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryColumnOption" /> class.
        /// </summary>
        public RepositoryColumnOption()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryColumnOption" /> class.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="value">The value.</param>
        public RepositoryColumnOption(string text, string value)
        {
            // Text is what users see and Value is what gets stored.
            Text = text;
            Value = value;
        }

        /// <summary>
        /// Gets or sets the text of the repository column option.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the value of the repository column option.
        /// </summary>
        public string Value { get; set; }
    }
}
