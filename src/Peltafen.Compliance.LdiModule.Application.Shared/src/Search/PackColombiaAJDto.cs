/*
 * Colombia AJ pack result: identification type and number, name and result text, plus Error and
 * Codigo strings.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackColombiaAJDto
	{
        public string Tipo_Identificacion { get; set; }
        
        public string Identificacion { get; set; }

        public string Denominacion { get; set; }

        public string Resultado { get; set; }

		public string Error { get; set; }

		public string Codigo { get; set; }
	}
}
