/*
 * Ecuador PROJUD pack entry: entry date as a string, case file and infraction, plus Error and
 * Codigo.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackEcuadorPROJUDDto
    {
        public string Fecha_Ingreso { get; set; }

        public string Expediente { get; set; }

        public string Infraccion { get; set; }

        public string Error { get; set; }

        public string Codigo { get; set; }
    }
}
