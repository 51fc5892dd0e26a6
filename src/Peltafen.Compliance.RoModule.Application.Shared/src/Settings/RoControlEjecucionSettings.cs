/*
 * Settings holder for the default workflow id used for control executions.
 */
using Abp.Configuration;

namespace Peltafen.Compliance.RoModule.Settings
{
    public class RoControlEjecucionSettings
    {
        public string DefaultControlEjecucionWorkflowId { get; set; }
    }
}
