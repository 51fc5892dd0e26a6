namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Creates a workflow (no Id) or updates one; Proceso is unique per company.
    /// </summary>
    public class WorkflowEditInput
    {
        public int? Id { get; set; }

        public int EmpresaId { get; set; }

        public string Proceso { get; set; }
    }
}
