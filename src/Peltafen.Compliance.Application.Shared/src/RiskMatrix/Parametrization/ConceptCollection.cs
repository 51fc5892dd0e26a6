using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peltafen.Compliance.RiskMatrix.Parametrization.Json;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    /// <summary>
    /// The concepts of a matrix, of any kind, as stored in its SerializedConcepts.
    /// </summary>
    public class ConceptCollection : Collection<Concept>
    {
    }

    public static class ConceptCollectionExtensions
    {
        private static JsonSerializerOptions CreateOptions()
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            options.Converters.Add(new JsonStringEnumConverter());
            options.Converters.Add(new ConceptCollectionJsonConverter());
            return options;
        }

        /// <summary>
        /// Writes the concepts as JSON, each with its kind, so they read back as their own class.
        /// </summary>
        public static string Serialize(this ConceptCollection concepts)
        {
            return JsonSerializer.Serialize(concepts ?? new ConceptCollection(), CreateOptions());
        }

        /// <summary>
        /// Reads the concepts written by <see cref="Serialize"/>; no text gives an empty collection.
        /// </summary>
        public static ConceptCollection DeserializeConceptCollection(this string value)
        {
            if (!value.IsPresent())
            {
                return new ConceptCollection();
            }

            return JsonSerializer.Deserialize<ConceptCollection>(value, CreateOptions()) ?? new ConceptCollection();
        }
    }
}
