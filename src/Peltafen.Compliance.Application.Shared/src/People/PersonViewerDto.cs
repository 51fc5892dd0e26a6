using System.Collections.Generic;
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// A person with what every person information service knows about it.
    /// </summary>
    public class PersonViewerDto
    {
        public PersonDto2 Person { get; set; }

        public List<InfoServiceResultSet> Others { get; set; } = new List<InfoServiceResultSet>();
    }
}
