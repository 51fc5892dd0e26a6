using System;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents a repository column.
    /// </summary>
    public sealed class RepositoryColumn
    {
        /// <summary>
        /// Backing field, created on first read.
        /// </summary>
        private ValidationProperties _validation;

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryColumn" /> class.
        /// </summary>
        public RepositoryColumn()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RepositoryColumn" /> class.
        /// </summary>
        /// <param name="source">The source.</param>
        public RepositoryColumn(RepositoryColumn source)
        {
            // A null source throws.
            if (source == null) throw new ArgumentNullException(nameof(source));
            Name = source.Name;
            ColumnName = source.ColumnName;
            DataType = source.DataType;
            CharacterLength = source.CharacterLength;
            Precision = source.Precision;
            Scale = source.Scale;
            IsNullable = source.IsNullable;
            KeyPosition = source.KeyPosition;
            IsInternal = source.IsInternal;
            HasOptions = source.HasOptions;
            InformationKind = source.InformationKind;
            // Copies validation deeply; a null source value becomes empty properties, so the copy
            // never shares them with the source.
            Validation = new ValidationProperties(source.Validation ?? new ValidationProperties());
        }

        /// <summary>
        /// Gets or sets the name of the repository column.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the column name of the repository column.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the data type of the repository column.
        /// </summary>
        public DataType DataType { get; set; }

        /// <summary>
        /// Gets or sets the character length of the repository column.
        /// </summary>
        public int? CharacterLength { get; set; }

        /// <summary>
        /// Gets or sets the precision of the repository column.
        /// </summary>
        public int? Precision { get; set; }

        /// <summary>
        /// Gets or sets the scale of the repository column.
        /// </summary>
        public int? Scale { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the repository column allows nulls.
        /// </summary>
        public bool IsNullable { get; set; }

        /// <summary>
        /// Gets or sets a  value indicating the column key position.
        /// </summary>
        public int KeyPosition { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the repository column is internal.
        /// </summary>
        public bool IsInternal { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the repository column has options.
        /// </summary>
        public bool HasOptions { get; set; }

        /// <summary>
        /// Gets or sets the kind of information stored in the repository column (i.e.: Person, Email, Url, Telephone, Count, etc.).
        /// </summary>
        public string InformationKind { get; set; }

        /// <summary>
        /// Gets or sets validation properties for the column.
        /// </summary>
        public ValidationProperties Validation
        {
            get
            {
                // Never returns null; empty properties are created on first read.
                if (_validation == null) _validation = new ValidationProperties();
                return _validation;
            }
            set
            {
                _validation = value;
            }
        }

        /// <summary>
        /// Returns a string representation of the repository column.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Gives the column name in brackets, for example [Email].
            return "[" + ColumnName + "]";
        }
    }
}
