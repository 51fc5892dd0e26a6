/*
 * Holds Sit and Descr strings and a nullable Sel; it has no Id.
 */
namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneSitBCRADTO
    {
        public string Sit { get; set; }
        public string Descr { get; set; }
        public bool? Sel { get; set; }
    }
}
