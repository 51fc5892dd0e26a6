using System;

namespace Peltafen.Compliance
{
    /// <summary>
    /// An identifier made of a kind (who or what produced it) and an id within that kind, written
    /// as "kind:id".
    /// </summary>
    public class GenericIdentifier
    {
        public GenericIdentifier(string kind, string id)
        {
            if (string.IsNullOrWhiteSpace(kind))
                throw new ArgumentException("Argument kind is null or empty.", nameof(kind));

            Kind = kind;
            Id = id ?? string.Empty;
        }

        public string Kind { get; }

        public string Id { get; }

        public override string ToString()
        {
            return $"{Kind}:{Id}";
        }
    }
}
