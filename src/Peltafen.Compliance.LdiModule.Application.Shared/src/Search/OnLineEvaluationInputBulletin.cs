/*
 * One bulletin hit sent with an evaluation: its id, URL, content type, country and region,
 * optional year, highlighted text, labels and whether to register it.
 */
using Peltafen.Compliance.LdiModule;

namespace Peltafen.Compliance.LdiModule.Search
{
    public class OnLineEvaluationInputBulletin
    {
        public string Id { get; set; }

        public string Url { get; set; }

        public string ContentType { get; set; }

        public HostBulletinsCountryDto Country { get; set; }

        public string Region { get; set; }

        public int? Year { get; set; }

        public string Highlighting { get; set; }

        public string[] Labels { get; set; }

        public bool Register { get; set; }
    }
}
