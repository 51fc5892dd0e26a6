/*
 * Colombia RF pack result: identification, its C_verificacion value and result text, plus Error
 * and Codigo.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackColombiaRFDto
    {
        public string Identificacion { get; set; }

        public string C_verificacion { get; set; }

        public string Resultado { get; set; }

        public string Error { get; set; }

        public string Codigo { get; set; }
    }
}
