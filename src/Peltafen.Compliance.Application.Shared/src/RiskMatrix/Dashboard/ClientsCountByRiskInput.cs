/*
 * Dashboard query input with a From–To date window and the risk matrix ids to include.
 */
using System;

namespace Peltafen.Compliance.RiskMatrix.Dashboard
{
    public class ClientsCountByRiskInput
    {
        public DateTime From { get; set; }

        public DateTime To { get; set; }

        public int[] RiskMatrixIds { get; set; }
    }
}
