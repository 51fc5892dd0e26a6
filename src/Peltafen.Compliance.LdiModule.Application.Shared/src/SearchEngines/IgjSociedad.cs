/*
 * Holds one company record of the corporate registry index, with its tax id and country and
 * company-type descriptions, as settable properties with no logic of its own.
 */
namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// A company of the corporate registry index.
    /// </summary>
    public class IgjSociedad
    {
        public string NumeroCorrelativo { get; set; }

        public string SdnId { get; set; }

        public string Nombre { get; set; }

        public string IdTributaria { get; set; }

        public string DescripcionPais { get; set; }

        public string DescripcionTipoSocietario { get; set; }

        public string Url { get; set; }

        public string fuente { get; set; }
    }
}
