/*
 * Defines the module's feature tree for the ABP feature system: a root "Ldi" switch with three
 * groups under it, for limits, SaaS API activation and premium content, each holding its own child
 * features. The framework calls SetFeatures with a definition context. The root comes from
 * context.Create, and every other feature is attached to a parent Feature object through
 * CreateChildFeature, so each parent variable must exist before its children are added. All
 * display names go through L, which ties each key to the "Ldi" localization source. Default values
 * are strings, and the root name "Ldi" is the one LdiRepositoryProvider checks before exposing any
 * table.
 */
using Abp.Application.Features;
using Abp.UI.Inputs;

namespace Peltafen.Compliance.LdiModule
{

    public class LdiFeaturesProvider : FeatureProvider
    {

        /// <summary>
        /// Only wraps the key with the "Ldi" source name; nothing is translated while features are
        /// being defined, and the text is resolved later when it is shown.
        /// </summary>
        private static Abp.Localization.ILocalizableString L(string name)
        {
            return new Abp.Localization.LocalizableString(name, "Ldi");
        }

        public override void SetFeatures(IFeatureDefinitionContext context)
        {
            // Root feature, on by default. The arguments are, in order: name, default value,
            // display name, description, scope and input type. FeatureScopes.All lets the value be
            // set for both editions and tenants, and a null input type leaves the framework's
            // default input in place.
            Feature LdiFeature =
                context.Create("Ldi", "true",
                                        L("Ldi"), L("Ldi.Description"),
                                        Abp.Application.Features.FeatureScopes.All, null);

            // Group node for usage limits. Its value defaults to "true" and is stored separately
            // from its two children below; it has no description text.
            Feature limitFeature = LdiFeature.CreateChildFeature(
                "Ldi.Limits", "true",
                L("Ldi.Limits"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            // Monthly evaluation cap with default "0". The single-line text input is validated as
            // a number between 0 and int.MaxValue, so an entered value such as "-5" or "abc" is
            // rejected.
            limitFeature.CreateChildFeature(
                "Ldi.Limits.MaxMonthlyEvaluationsLimit", "0",
                L("Ldi.Limits.MaxMonthlyEvaluationsLimit"), null,
                Abp.Application.Features.FeatureScopes.All,
                new SingleLineStringInputType(
                    new Abp.Runtime.Validation.NumericValueValidator(0, int.MaxValue)
                )
            );

            // Value is chosen from a combobox whose items come from the item source; the default
            // is stored as the plain string "AlertUserOnLimit".
            limitFeature.CreateChildFeature(
                "Ldi.Limits.MaxMonthlyEvaluationsAction", "AlertUserOnLimit",
                L("Ldi.Limits.MaxMonthlyEvaluationsAction"), null,
                Abp.Application.Features.FeatureScopes.All,
                new ComboboxInputType(new MaxMonthlyEvaluationsActionLocalizableComboBoxItemSource())
            );

// SaaS Api activation features
            Feature saasApiActivationFeature = LdiFeature.CreateChildFeature(
                "Ldi.SaaSApi", "false",
                L("Ldi.SaaSApi"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            // Both SaaS API children default to "false" and hold values separate from
            // "Ldi.SaaSApi", so switching the parent on does not switch them on.
            saasApiActivationFeature.CreateChildFeature(
                "Ldi.SaaSApi.Compliance", "false",
                L("Ldi.SaaSApi.Compliance"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            saasApiActivationFeature.CreateChildFeature(
                "Ldi.SaaSApi.Externals", "false",
                L("Ldi.SaaSApi.Externals"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

// premium features
            Feature premiumFeatures = LdiFeature.CreateChildFeature(
                "Ldi.PremiumFeature", "false",
                L("Ldi.PremiumFeature"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            
            
            // Every premium child defaults to "false", so a tenant gets none of them until an
            // edition or tenant value sets "true".
            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.Informes", "false",
                L("Ldi.PremiumFeature.Informes"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.Noticias", "false",
                L("Ldi.PremiumFeature.Noticias"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.Boletines", "false",
                L("Ldi.PremiumFeature.Boletines"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            // The Pack entries all follow one pattern, a boolean child of "Ldi.PremiumFeature".
            // Adding another pack means one more CreateChildFeature call here and a text for its
            // key in the "Ldi" source.
            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackColombia", "false",
                L("Ldi.PremiumFeature.PackColombia"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackColombiaRF", "false",
                L("Ldi.PremiumFeature.PackColombiaRF"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackColombiaRUES", "false",
                L("Ldi.PremiumFeature.PackColombiaRUES"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackColombiaAJ", "false",
                L("Ldi.PremiumFeature.PackColombiaAJ"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackColombiaCCR", "false",
                L("Ldi.PremiumFeature.PackColombiaCCR"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackColombiaBDME", "false",
                L("Ldi.PremiumFeature.PackColombiaBDME"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackColombiaRUAF", "false",
                L("Ldi.PremiumFeature.PackColombiaRUAF"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackColombiaRUCOM", "false",
                L("Ldi.PremiumFeature.PackColombiaRUCOM"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackColombiaDEF", "false",
                L("Ldi.PremiumFeature.PackColombiaDEF"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            // Packs for other countries sit in the same flat list; the country appears only inside
            // the key, with no separate grouping feature.
            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackEcuadorPROJUD", "false",
                L("Ldi.PremiumFeature.PackEcuadorPROJUD"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackEcuadorANTPEN", "false",
                L("Ldi.PremiumFeature.PackEcuadorANTPEN"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackEcuadorGAFI", "false",
                L("Ldi.PremiumFeature.PackEcuadorGAFI"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackArgentinaSO", "false",
                L("Ldi.PremiumFeature.PackArgentinaSO"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

            // Final child of premiumFeatures. SetFeatures returns after this, and nothing in the
            // method reads the created features back.
            premiumFeatures.CreateChildFeature(
                "Ldi.PremiumFeature.PackArgentinaDC", "false",
                L("Ldi.PremiumFeature.PackArgentinaDC"), null,
                Abp.Application.Features.FeatureScopes.All, null
            );

        }
    }
}
