/*
 * Everything a control edit form needs: the current values as an edit input, plus option lists for
 * mitigant types, motive factor types, organization units and workflow definitions.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoControlEditDto
    {
        public RoControlEditInput Control { get; set; }

        public DescriptiveDto[] TiposMitigantes { get; set; }
        public DescriptiveDto[] TiposMotivosFactores { get; set; }
        public OrganizationUnitDto[] OrganizationUnits { get; set; }
        public WorkflowDefinitionDto[] Workflows { get; set; }
    }
}
