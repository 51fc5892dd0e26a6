/*
 * Holds one on/off flag per premium feature: Boletines, Informes, Noticias and a set of country
 * packs for Colombia, Ecuador and Argentina. Each Pack flag except PackColombia has a search
 * counter of the same name in LdiServiceUsage, and SearchPackColombiaMuisca there has no flag
 * here.
 */
namespace Peltafen.Compliance.LdiModule
{
    public class LdiPremiumFeatures
    {
        public bool Boletines { get; set; }

        public bool Informes { get; set; }

        public bool Noticias { get; set; }

        public bool PackColombia { get; set; }

        public bool PackColombiaRF { get; set; }

        public bool PackColombiaRUES { get; set; }

        public bool PackColombiaAJ { get; set; }

        public bool PackColombiaCCR { get; set; }

        public bool PackColombiaBDME { get; set; }

        public bool PackColombiaRUAF { get; set; }

        public bool PackColombiaRUCOM { get; set; }

        public bool PackColombiaDEF { get; set; }

        public bool PackEcuadorPROJUD { get; set; }

        public bool PackEcuadorANTPEN { get; set; }

        public bool PackEcuadorGAFI { get; set; }

        public bool PackArgentinaSO { get; set; }

        public bool PackArgentinaDC { get; set; }
    }
}
