/*
 * Colombia RUCOM pack result: code number, name, minerals and state, plus Codigo but no Error.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackColombiaRUCOMDto
    {
        public string Nro_Codigo { get; set; }

        public string Denominacion { get; set; }

        public string Minerales { get; set; }

        public string Estado { get; set; }

        public string Codigo { get; set; }
    }
}
