/*
 * Request holding entity ids; normalization replaces a null Ids with an empty array so later code
 * can enumerate it.
 */
using System;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.LdiModule
{
    public class GetEntitiesWithIdsInput<T> : IShouldNormalize
    {
        public T[] Ids { get; set; }

        public void Normalize()
        {
            if (Ids == null)
            {
                Ids = Array.Empty<T>();
            }
        }
    }
}
