/*
 * Colombia DEF pack result: identification and result text, plus Error and Codigo strings.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackColombiaDEFDto
    {
        public string Identificacion { get; set; }

        public string Resultado { get; set; }

        public string Error { get; set; }

        public string Codigo { get; set; }
    }
}
