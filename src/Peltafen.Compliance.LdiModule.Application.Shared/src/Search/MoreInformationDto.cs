/*
 * Shapes for extra detail on a match and for its change history, each wrapped in a Data object.
 */
using Newtonsoft.Json;

namespace Peltafen.Compliance.LdiModule.Search
{
    public class MoreInformationDto
    {
        public MoreInformationDataDto Data { get; set; }
    }

    public class MoreInformationDataDto
    {
        public string Codigo { get; set; }

        public string Fuente { get; set; }

        /// <summary>
        /// The Newtonsoft JsonProperty maps the snake_case key; it has no effect under
        /// System.Text.Json.
        /// </summary>
        [JsonProperty("norma_uif_descripcion")]
        public string NormaUifDescripcion { get; set; }

        [JsonProperty("cache_image")]
        public string CacheImage { get; set; }
    }

    public class MoreInformationHistoryDto
    {
        public MoreInformationHistoryDataDto Data { get; set; }
    }

    public class MoreInformationHistoryDataDto
    {
        public string SdnId { get; set; }

        public string Fuente { get; set; }

        /// <summary>
        /// Nullable, so an entry without a change date stays null.
        /// </summary>
        public System.DateTime? FechaNovedad { get; set; }

        public string Cargo { get; set; }
    }
}
