using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Filters of the person list: by name or by identification.
    /// </summary>
    public class PersonListInput : PagedAndSortedInputDto
    {
        public string Name { get; set; }

        public string Identification { get; set; }

        public bool ShowDeletedItems { get; set; }
    }
}
