/*
 * Builds a fixed two-entry option list once, in the constructor, and exposes it through Items;
 * each entry's value is a limit-action constant, and its label key in the "Ldi" source is that
 * constant appended to a shared prefix.
 */
using System.Collections.Generic;
using Abp.Localization;
using Abp.UI.Inputs;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// The two actions a tenant can take when the monthly evaluation limit is reached.
    /// </summary>
    public class MaxMonthlyEvaluationsActionLocalizableComboBoxItemSource : ILocalizableComboboxItemSource
    {
        public ICollection<ILocalizableComboboxItem> Items { get; }

        public MaxMonthlyEvaluationsActionLocalizableComboBoxItemSource()
        {
            // The value doubles as the end of the label key, so renaming a constant also requires
            // renaming its localization entry.
            Items = new List<ILocalizableComboboxItem>
            {
                new LocalizableComboboxItem(Consts.LimitsMaxMonthlyEvaluationsActionAlert, new LocalizableString("Ldi.Limits.MaxMonthlyEvaluationsAction." + Consts.LimitsMaxMonthlyEvaluationsActionAlert, "Ldi")),
                new LocalizableComboboxItem(Consts.LimitsMaxMonthlyEvaluationsActionCancel, new LocalizableString("Ldi.Limits.MaxMonthlyEvaluationsAction." + Consts.LimitsMaxMonthlyEvaluationsActionCancel, "Ldi"))
            };
        }
    }
}
