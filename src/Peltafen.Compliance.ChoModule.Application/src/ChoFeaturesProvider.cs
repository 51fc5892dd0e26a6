/*
 * Registers the Cho feature tree with the feature system and supplies the two combobox value lists
 * that its choice features use. SetFeatures creates a parent feature, Cho, and five child features
 * under it. Two of those children take their allowed values from FeaturesItemSource and
 * AlertSucriptionItemSource: the item values are what gets stored, and the localizable strings are
 * only what the editor shows. Every localizable string here comes from the Cho source, through a
 * private L helper that each class repeats.
 */
using System.Collections.Generic;
using Abp.Application.Features;
using Abp.Localization;
using Abp.Runtime.Validation;
using Abp.UI.Inputs;
using Peltafen.Compliance.Features;

namespace Peltafen.Compliance.ChoModule
{
    /// <summary>
    /// The stored item values are the plan codes bronce, plata, oro and premium, and the Cho.* keys
    /// only label them. Renaming a value would break any feature value already stored, and also the
    /// oro default set below.
    /// </summary>
    public class FeaturesItemSource : ILocalizableComboboxItemSource
    {
        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, "Cho");
        }
        /// <summary>
        /// The interface property forwards to getItems, so each read builds a new list instead of
        /// sharing one instance.
        /// </summary>
        ICollection<ILocalizableComboboxItem> ILocalizableComboboxItemSource.Items => getItems();

        public ICollection<ILocalizableComboboxItem> getItems()
        {
            return new List<ILocalizableComboboxItem>
                        {
                            new LocalizableComboboxItem("bronce", L("Cho.Bronze")),
                            new LocalizableComboboxItem("plata", L("Cho.Silver")),
                            new LocalizableComboboxItem("oro", L("Cho.Gold")),
                            new LocalizableComboboxItem("premium", L("Cho.Premium"))
                        };
        }
    }

    /// <summary>
    /// Each item's stored value is the same string as its localization key. The default of
    /// Cho.SuscriptionOverflowMethodSelected must therefore match one of these two strings exactly.
    /// </summary>
    public class AlertSucriptionItemSource : ILocalizableComboboxItemSource
    {
        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, "Cho");
        }
        ICollection<ILocalizableComboboxItem> ILocalizableComboboxItemSource.Items => getItems();

        public ICollection<ILocalizableComboboxItem> getItems()
        {
            return new List<ILocalizableComboboxItem>
                        {
                            new LocalizableComboboxItem("Cho.AlertSuscriptionOverflow", L("Cho.AlertSuscriptionOverflow")),
                            new LocalizableComboboxItem("Cho.StopSuscriptionOverflow", L("Cho.StopSuscriptionOverflow"))
                        };
        }
    }
    public class ChoFeaturesProvider : FeatureProvider
    {
        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, "Cho");
        }

        public override void SetFeatures(IFeatureDefinitionContext context)
        {
            var parent = context.Create(
                "Cho",
                "true",
                L("Cho"),
                scope: FeatureScopes.All
            );


            parent.CreateChildFeature(
                "Cho.PlanSelected",
                defaultValue: "oro",
                L("Cho.PlanSelected"),
                L("Cho.PlanSelected"),
                scope: FeatureScopes.All,
                inputType: new ComboboxInputType(new FeaturesItemSource())
            );

            // The validator accepts numbers from 0 to int.MaxValue. After creation, the indexer
            // attaches a FeatureMetadata under the key FeatureMetadata.
            parent.CreateChildFeature(
                "Cho.MaximumMonthQueriesCount",
                "0",
                L("Cho.MaximumMonthQueriesCount"),
                L("Cho.MaximumMonthQueriesCount_Description"),
                scope: FeatureScopes.All,
                inputType: new SingleLineStringInputType(new NumericValueValidator(0, int.MaxValue))
            )["FeatureMetadata"] = new FeatureMetadata
            {
                ValueTextNormalizer = (value) =>
                {
                    // The normalizer changes only how the value is displayed. A value of 0 is
                    // shown as the localized Unlimited, and any other value, such as 500, is
                    // wrapped unchanged in a FixedLocalizableString.
                    if (value == "0")
                    {
                        ILocalizableString unlimitedString = L("Unlimited");
                        return unlimitedString;
                    }

                    ILocalizableString otherString = new FixedLocalizableString(value);

                    return otherString;
                },
                IsVisibleOnPricingTable = true,
            };

            parent.CreateChildFeature(
                "Cho.SuscriptionOverflowMethodSelected",
                "Cho.AlertSuscriptionOverflow",
                 L("Cho.SuscriptionOverflowMethodSelected"),
                L("Cho.SuscriptionOverflowMethodSelected"),
                scope: FeatureScopes.All,
                inputType: new ComboboxInputType(new AlertSucriptionItemSource())
            );
            // These two features pass no scope and no input type, so the feature system's defaults
            // apply to both.
            parent.CreateChildFeature(
                "Cho.NSEEnabled",
                "false",
                L("Cho.NSEEnabled"),
                L("Cho.NSEEnabled")
            );
            parent.CreateChildFeature(
                "Cho.ChoFeatureOtherCountries",
                "false",
                L("Cho.ChoFeatureOtherCountries"),
                L("Cho.ChoFeatureOtherCountries")
            );
        }
    }
}
