/*
 * Colombia CCR pack result: identification, name and result, with expedition date and place both
 * kept as strings, plus Error and Codigo.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackColombiaCCRDto
	{
        public string Identificacion { get; set; }

        public string Denominacion { get; set; }

        public string Resultado { get; set; }

        public string Fecha_Expedicion { get; set; }

        public string Lugar_Expedicion { get; set; }

		public string Error { get; set; }

		public string Codigo { get; set; }
	}
}
