/*
 * Holds a Pred string, int Min and Max that default to 0, and a nullable Sel.
 */
namespace Peltafen.Compliance.ChoModule
{
    public class CheckOnePredictorIngresoDTO
    {
        public string Pred { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public bool? Sel { get; set; }
    }
}
