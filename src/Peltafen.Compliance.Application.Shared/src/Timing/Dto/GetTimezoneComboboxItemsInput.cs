/*
 * Timezone combo input; DefaultTimezoneScope is a field, SelectedTimezoneId a property.
 */
using Abp.Configuration;

namespace Peltafen.Compliance.Timing.Dto
{
    public class GetTimezoneComboboxItemsInput
    {
        public SettingScopes DefaultTimezoneScope;

        public string SelectedTimezoneId { get; set; }
    }
}
