/*
 * Holds CMI and Cat strings, int Min and Max that default to 0, and a three-state nullable Sel.
 */
namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneIngresoComprDTO
    {
        public string CMI { get; set; }
        public string Cat { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public bool? Sel { get; set; }
    }
}
