/*
 * Plain models of a workflow definition as a tree: a definition holds its units and steps, a step
 * holds its choices, and a choice holds its targets. The levels link through string ids such as
 * InitialStepId and TargetStepId, not object references. Unlike JobNavigation, these collections
 * have no lazy default and can be null.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Workflows
{
    public class ChoiceInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public ICollection<ChoiceTargetInfo> Targets { get; set; }
    }

    public class ChoiceTargetInfo
    {
        public string Id { get; set; }
        public string TargetStepId { get; set; }
        /// <summary>
        /// The unit the target's job goes to when it is not the step's own unit.
        /// </summary>
        public long? TargetOUId { get; set; }
        public Organizations.Dto.OrganizationUnitDto TargetOU { get; set; }
    }

    public class StepInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// OUTratamientoId is the unit's id and OUTratamiento an optional record of it, whose own
        /// Id is separate from its OrganizationUnitId.
        /// </summary>
        public long OUTratamientoId { get; set; }
        public WorkflowDefinitionOUInfo OUTratamiento { get; set; }
        public int? DaysToExpiration { get; set; }
        public bool CanBePosponed { get; set; }
        public string Procedure { get; set; }
        public JobAssignOption AssignOption { get; set; }
        public JobPriority JobPriority { get; set; }
        public ICollection<ChoiceInfo> Choices { get; set; }
    }

    public class WorkflowDefinitionInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DefinitionState State { get; set; }
        public string InitialStepId { get; set; }
        public ICollection<WorkflowDefinitionOUInfo> OrganizationUnits { get; set; }
        public ICollection<StepInfo> Steps { get; set; }
    }

    public class WorkflowDefinitionOUInfo
    {
        public string Id { get; set; }
        public bool IsDeleted { get; set; }
        public long OrganizationUnitId { get; set; }
        public string OrganizationUnitName { get; set; }
    }
}
