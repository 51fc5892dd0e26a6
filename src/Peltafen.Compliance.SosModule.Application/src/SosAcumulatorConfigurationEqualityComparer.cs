using System.Collections.Generic;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Two accumulator configurations are the same when they have the same Id, even when loaded
    /// as different instances.
    /// </summary>
    public class SosAcumulatorConfigurationEqualityComparer : IEqualityComparer<SosAcumulatorConfiguration>
    {
        public bool Equals(SosAcumulatorConfiguration x, SosAcumulatorConfiguration y)
        {
            if (ReferenceEquals(x, y))
                return true;

            if (x == null || y == null)
                return false;

            return x.Id == y.Id;
        }

        public int GetHashCode(SosAcumulatorConfiguration obj)
        {
            return obj?.Id.GetHashCode() ?? 0;
        }
    }
}
