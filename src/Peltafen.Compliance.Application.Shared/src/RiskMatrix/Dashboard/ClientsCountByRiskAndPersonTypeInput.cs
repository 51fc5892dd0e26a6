/*
 * Dashboard query input: a From–To date window, one person type id and the risk matrix ids to
 * count over.
 */
using System;

namespace Peltafen.Compliance.RiskMatrix.Dashboard
{
    public class ClientsCountByRiskAndPersonTypeInput
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        public int PersonTypeId { get; set; }
        public int[] RiskMatrixIds { get; set; }
    }
}
