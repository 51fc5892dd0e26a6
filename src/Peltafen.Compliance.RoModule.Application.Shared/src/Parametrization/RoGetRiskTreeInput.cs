/*
 * Lists the tree node ids to fetch. Normalize replaces a null array with an empty one, so NodeIds
 * can be enumerated safely.
 */
using Abp.Runtime.Validation;
using System;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoGetRiskTreeInput : IShouldNormalize
    {
        public string[] NodeIds { get; set; }

        public void Normalize()
        {
            if (NodeIds == null)
                NodeIds = Array.Empty<string>();
        }
    }
}
