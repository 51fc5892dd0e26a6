/*
 * Edit form payload for a risk map node: the node, a path of nodes, and option lists for business
 * units, categories, organization units and workflow definitions.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoRiskMapNodeEditDto
    {
        public RoRiskMapDto Node { get; set; }
        public RoRiskMapDto[] Path { get; set; }
        public DescriptiveDto[] BusinessUnits { get; set; }
        public DescriptiveDto[] Categories { get; set; }
        public OrganizationUnitDto[] OrganizationUnits { get; set; }
        public WorkflowDefinitionDto[] Workflows { get; set; }
    }
}
