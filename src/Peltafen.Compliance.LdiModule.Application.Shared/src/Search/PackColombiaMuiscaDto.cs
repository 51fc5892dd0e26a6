/*
 * Colombia Muisca pack result: identification, name and result text, plus Error and Codigo
 * strings.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackColombiaMuiscaDto
	{
        public string Identificacion { get; set; }

        public string Denominacion { get; set; }

        public string Resultado { get; set; }

		public string Error { get; set; }

		public string Codigo { get; set; }
	}
}
