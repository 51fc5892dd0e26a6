using Abp.Localization;
using Abp.UI.Inputs;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Holds no items of its own and only declares the combo box source type.
    /// </summary>
    public class MaxMonthlyEvaluationsActionLocalizableComboBoxItemSource : ILocalizableComboboxItemSource
    {
        public MaxMonthlyEvaluationsActionLocalizableComboBoxItemSource()
        {
        }
    }
}
