/*
 * Small node summary with id, parent id, kind and name, enough to build a selectable tree.
 */
namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoRiskMapNodeOption
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public RoRiskMapNodeKind Kind { get; set; }
        public string Name { get; set; }
    }
}
