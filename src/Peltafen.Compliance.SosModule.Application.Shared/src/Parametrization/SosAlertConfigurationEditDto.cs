/*
 * Bundles the alert configuration being edited with the users and workflow definitions a form can
 * offer for selection.
 */
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAlertConfigurationEditDto
    {
        public SosAlertConfigurationEditInput Item { get; set; }

        public UserListDto[] Users { get; set; }

        public WorkflowDefinitionDto[] Workflows { get; set; }
    }
}
