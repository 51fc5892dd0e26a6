/*
 * Pairs one page of alert list rows with an array of alert configuration DTOs.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosAlertListOutput
    {
        public PagedResultDto<SosAlertListView> Alerts { get; set; }
        public SosAlertConfigurationDto[] AlertConfigurations { get; set; }
    }
}
