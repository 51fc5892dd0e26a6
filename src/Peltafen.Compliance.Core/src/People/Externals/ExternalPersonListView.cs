using System;

namespace Peltafen.Compliance.People.Externals
{
    /// <summary>
    /// A row of the list of people who are neither customers nor suppliers (members of
    /// corporate structures and the like).
    /// </summary>
    public class ExternalPersonListView
    {
        public long Id { get; set; }

        public int TenantId { get; set; }

        public string Name { get; set; }

        public string Identification { get; set; }

        public string IdentificationTypeName { get; set; }

        public string EmpresaName { get; set; }

        public byte PersonType { get; set; }

        public DateTime CreationTime { get; set; }

        public bool IsDeleted { get; set; }
    }
}
