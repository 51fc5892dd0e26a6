/*
 * Returns a control together with an array of executions, for a history view of that control.
 */
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoControlEjecucionHistDto
    {
        public RoControlDto Control { get; set; }
        public RoControlEjecucionDto[] Ejecuciones { get; set; }
    }
}
