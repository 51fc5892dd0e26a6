using System;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents a database object (table or view).
    /// </summary>
    public class DatabaseObject
    {
        /// <summary>
        /// Stores only an explicit alias; the getter falls back to Name.
        /// </summary>
        private string _alias;

        /// <summary>
        /// What a segment condition's operand stands for (the Sos segment model derives its
        /// operands from this class).
        /// </summary>
        public enum DbObjType { Column, Info, Constant, Parameter, Function, Condition }

        /// <summary>
        /// For derived operands that carry no schema (a constant, a parameter, a condition).
        /// </summary>
        protected DatabaseObject()
        {
        }

        public DatabaseObject(Repository repository)
        {
            if (repository == null) throw new ArgumentNullException(nameof(repository));
            this.Schema = repository.Schema;
            this.Name = repository.TableOrViewName;
            this.Alias = repository.Alias;
        }

        /// <summary>
        /// Schema and name are required; the alias is optional.
        /// </summary>
        public DatabaseObject(string schema, string name, string alias = null)
        {
            if (string.IsNullOrWhiteSpace(schema))
            {
                throw new ArgumentException("'schema' cannot be null or whitespace.", nameof(schema));
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("'name' cannot be null or whitespace.", nameof(name));
            }
            Schema = schema;
            Name = name;
            Alias = alias;
        }

        /// <summary>
        /// Gets or sets the schema name.
        /// </summary>
        public string Schema { get; set; }

        /// <summary>
        /// Gets or sets the object name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the object alias.
        /// </summary>
        public string Alias
        {
            // A blank alias yields the object name, so Alias is never empty once Name is set.
            get { return string.IsNullOrWhiteSpace(_alias) ? Name : _alias; }
            set { _alias = value; }
        }

        /// <summary>
        /// Returns a <see cref="String" /> that represents the current object.
        /// </summary>
        /// <returns>
        /// A <see cref="String" /> that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Example output: dbo.Customers. The alias is not included.
            return Schema + "." + Name;
        }
    }
}
