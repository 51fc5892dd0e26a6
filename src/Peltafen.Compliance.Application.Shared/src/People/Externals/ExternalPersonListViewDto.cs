/*
 * Flat row for a list of external persons, with the identification type and empresa already
 * resolved to names instead of ids.
 */
using System;
using Peltafen.Compliance.People.DueDilligence;

namespace Peltafen.Compliance.People.Externals
{
    public class ExternalPersonListViewDto
    {
        public long Id { get; set; }

        public string Name { get; set; }
        public string Identification { get; set; }

        public string IdentificationTypeName { get; set; }
        public string EmpresaName { get; set; }

        /// <summary>
        /// A byte, not the PersonType enum that the edit inputs use.
        /// </summary>
        public byte PersonType { get; set; }

        public DateTime CreationTime { get; set; }
        public bool IsDeleted { get; set; }
    }
}
