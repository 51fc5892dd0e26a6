/*
 * Reports how many pending tasks exist of each kind: control executions, action plans and risk map
 * evaluations.
 */
namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoPendingTasksListOutput
    {
        /// <summary>
        /// The empty constructor lets a serializer build the object and set the counts afterward.
        /// The other constructor sets all three counts in one call.
        /// </summary>
        public RoPendingTasksListOutput()
        {
        }

        public RoPendingTasksListOutput(int controlEjecucionCount, int planDeAccionCount, int riskMapEvaluationCount)
        {
            ControlEjecucionCount = controlEjecucionCount;
            PlanDeAccionCount = planDeAccionCount;
            RiskMapEvaluationCount = riskMapEvaluationCount;
        }

        public int ControlEjecucionCount { get; set; }
        public int PlanDeAccionCount { get; set; }
        public int RiskMapEvaluationCount { get; set; }
    }
}
