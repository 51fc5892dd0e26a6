namespace Peltafen.Compliance.Commons
{
    public class EmpresaEditInput
    {
        public int? Id { get; set; }

        public string Name { get; set; }
    }
}
