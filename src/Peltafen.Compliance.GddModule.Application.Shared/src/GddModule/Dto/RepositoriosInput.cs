namespace Peltafen.Compliance.GddModule.Dto
{
    /// <summary>
    /// Lists the repositories of a company, unpaged; Filter matches the description.
    /// </summary>
    public class RepositoriosInput
    {
        public int EmpresaId { get; set; }

        public string Filter { get; set; }
    }
}
