/*
 * Colombia RUAF pack result: affiliation, result and additional information, with no error fields.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackColombiaRUAFDto
    {
        public string Afiliacion { get; set; }

        public string Resultado { get; set; }

        public string Informacion_Adicional { get; set; }
    }
}
