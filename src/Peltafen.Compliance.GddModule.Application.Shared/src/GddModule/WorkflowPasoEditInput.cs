namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Creates a workflow step (no Id) or updates one.
    /// </summary>
    public class WorkflowPasoEditInput
    {
        public int? Id { get; set; }

        public int WorkflowId { get; set; }

        public string Paso { get; set; }

        public int? PasoAnteriorId { get; set; }

        public long OUTratamientoId { get; set; }
    }
}
