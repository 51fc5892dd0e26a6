using System;
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents data (table or view) to be joined on a query.
    /// </summary>
    public class Relation
    {
        private List<Predicate> _predicates;
        /// <summary>
        /// A database object is required; predicates may be omitted and added later.
        /// </summary>
        public Relation(RelationType type, DatabaseObject databaseObject, params Predicate[] predicates)
        {
            if (databaseObject == null) throw new ArgumentNullException(nameof(databaseObject));
            Type = type;
            DatabaseObject = databaseObject;
            if (predicates != null && predicates.Length != 0)
            {
                Predicates.AddRange(predicates);
            }
        }

        /// <summary>
        /// Gets or sets the join type indicating whether to do a inner join, left out join, right out join or full out join.
        /// </summary>
        public RelationType Type { get; set; }

        /// <summary>
        /// Gets or sets the database object.
        /// </summary>
        public DatabaseObject DatabaseObject { get; set; }

        /// <summary>
        /// Gets the predicates.
        /// </summary>
        public List<Predicate> Predicates
        {
            get
            {
                // The list is created on first read, so it is never null when read.
                return _predicates ?? (_predicates = new List<Predicate>(16));
            }
            set { _predicates = value; }
        }
    }
}
