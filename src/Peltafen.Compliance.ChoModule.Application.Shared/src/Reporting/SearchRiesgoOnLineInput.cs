/*
 * Holds only Nombre and Identificador strings, with no length or required checks.
 */
namespace Peltafen.Compliance.ChoModule.Reporting
{
    public class SearchRiesgoOnLineInput
    {
        public string Nombre { get; set; }
        public string Identificador { get; set; }
    }
}
