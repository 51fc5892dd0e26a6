/*
 * Holds eight plain strings with no validation attributes; the names match CheckOneDto members,
 * except TipoPersona, which CheckOneDto calls Tipo.
 */
namespace Peltafen.Compliance.ChoModule.Reporting
{
    public class RequestOnLineInput
    {
        public string Nombre { get; set; }
        public string Identificador { get; set; }
        public string PaisOtros { get; set; }
        public string TipoPersona { get; set; }
        public string Genero { get; set; }
        public string DomiciliosOtros { get; set; }
        public string ObservacionesOtros { get; set; }
        public string Solicitud { get; set; }
    }
}
