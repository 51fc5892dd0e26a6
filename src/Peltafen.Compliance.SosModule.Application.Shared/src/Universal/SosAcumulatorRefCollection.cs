/*
 * Holds accumulator refs. AddIfNotExists throws on null and uses a linear Contains scan to skip a
 * ref whose AcumulatorId matches one already held, while plain Add still allows duplicates.
 */
using System;
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosAcumulatorRefCollection : Collection<SosAcumulatorRef>
    {
        public void AddIfNotExists(SosAcumulatorRef data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (!Items.Contains(data))
                Add(data);
        }
    }
}
