/*
 * Shape of a tax-information lookup: InformacionFiscalDto wraps a PersonaReturnDto with Error and
 * Codigo strings. The person record holds general data with a fiscal address, general-regime
 * activities and taxes, an error record and response metadata.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class InformacionFiscalDto
    {
        public PersonaReturnDto PersonaReturn { get; set; }

        public string Error { get; set; }

        public string Codigo { get; set; }
    }

   public class PersonaReturnDto
    {
        public DatosGeneralesDto DatosGenerales { get; set; }

        public DatosRegimenGeneralDto DatosRegimenGeneral { get; set; }

        public ErrorConstanciaDto ErrorConstancia { get; set; }

        public MetadataDto Metadata { get; set; }
    }

    /// <summary>
    /// Error is an array, so one record can carry several messages; IdPersona is a string here but
    /// a long in DatosGeneralesDto.
    /// </summary>
    public class ErrorConstanciaDto
    {
        public string Apellido { get; set; }

        public string[] Error { get; set; }

        public string IdPersona { get; set; }
    }

    public class DatosGeneralesDto
    {
        public string Apellido { get; set; }

        public DomicilioFiscalDto DomicilioFiscal { get; set; }

        public string EstadoClave { get; set; }

        public long IdPersona { get; set; }

        public int MesCierre { get; set; }

        public string Nombre { get; set; }

        public string TipoClave { get; set; }

        public string TipoPersona { get; set; }
    }

    public class DomicilioFiscalDto
    {
        public string CodPostal { get; set; }

        public string DescripcionProvincia { get; set; }

        public string Direccion { get; set; }

        /// <summary>
        /// IdProvincia is an int, so a missing value reads as 0, not null.
        /// </summary>
        public int IdProvincia { get; set; }

        public string TipoDomicilio { get; set; }
    }

    /// <summary>
    /// Both arrays stay null when the response omits them, so readers should check before
    /// enumerating.
    /// </summary>
    public class DatosRegimenGeneralDto
    {
        public ActividadDto[] Actividad { get; set; }

        public ImpuestoDto[] Impuesto { get; set; }
    }

    public class ActividadDto
    {
        public string DescripcionActividad { get; set; }

        public int IdActividad { get; set; }

        public int Nomenclador { get; set; }

        public int Orden { get; set; }

        public int Periodo { get; set; }
    }

    public class ImpuestoDto
    {
        public string DescripcionImpuesto { get; set; }

        public int IdImpuesto { get; set; }

        public int Periodo { get; set; }
    }

    public class MetadataDto
    {
        /// <summary>
        /// Nullable, so a missing timestamp stays null instead of DateTime.MinValue.
        /// </summary>
        public System.DateTime? FechaHora { get; set; }

        public string Servidor { get; set; }
    }
}
