namespace Peltafen.Compliance.People
{
    /// <summary>
    /// Finds a person by its identification (and, where people are kept per company, its
    /// company).
    /// </summary>
    public class FindPersonInput
    {
        public string Identification { get; set; }

        public long IdentificationTypeId { get; set; }

        public int? EmpresaId { get; set; }
    }
}
