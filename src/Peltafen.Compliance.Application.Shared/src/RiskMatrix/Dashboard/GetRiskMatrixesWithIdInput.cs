/*
 * Lists the matrix ids to fetch; ABP calls Normalize, which replaces a null Ids with an empty
 * array.
 */
using System;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RiskMatrix.Dashboard
{
    public class GetRiskMatrixesWithIdInput : IShouldNormalize
    {
        public long[] Ids { get; set; }

        public void Normalize()
        {
            if (Ids == null)
            {
                Ids = Array.Empty<long>();
            }
        }
    }
}
