/*
 * Points to an accumulator by id with an operation type, and compares by AcumulatorId alone.
 */
using System;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosAcumulatorRef : IEquatable<SosAcumulatorRef>
    {
        public SosAcumulatorRef() { }

        public SosAcumulatorRef(string acumulatorId, SosAcumuladorOperationType operation)
        {
            // Only this constructor rejects a null or whitespace id; the parameterless constructor
            // and the setter accept any value.
            if (string.IsNullOrWhiteSpace(acumulatorId))
                throw new ArgumentException("Argument acumulatorId is null or empty.");

            AcumulatorId = acumulatorId;
            Operation = operation;
        }

        public string AcumulatorId { get; set; }
        public SosAcumuladorOperationType Operation { get; set; }

        #region Equality

        public bool Equals(SosAcumulatorRef other)
        {
            if (other == null)
                return false;

            // Operation is ignored, so two refs with the same id and different operations are
            // equal. String == makes the match ordinal and case-sensitive.
            return AcumulatorId == other.AcumulatorId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SosAcumulatorRef);
        }

        public override int GetHashCode()
        {
            // A null id hashes to 0, which matches two null-id refs comparing equal.
            return AcumulatorId?.GetHashCode() ?? 0;
        }

        #endregion

        #region ToString

        public override string ToString()
        {
            return "AcumulatorId = " + AcumulatorId;
        }

        #endregion
    }
}
