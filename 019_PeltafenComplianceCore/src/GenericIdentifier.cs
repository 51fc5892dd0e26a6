using System;

namespace Peltafen.Compliance
{
    /// <summary>
    /// An identifier made of a kind (who or what produced it) and an id within that kind, written
    /// as "kind:id"; two identifiers with the same kind and id are the same.
    /// </summary>
    public class GenericIdentifier : IEquatable<GenericIdentifier>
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

        public bool Equals(GenericIdentifier other)
        {
            return other != null && Kind == other.Kind && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GenericIdentifier);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Kind, Id);
        }

        public override string ToString()
        {
            return $"{Kind}:{Id}";
        }
    }
}
