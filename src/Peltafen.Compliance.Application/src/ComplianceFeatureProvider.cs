using Abp.Application.Features;
using Abp.Localization;
using Abp.Runtime.Validation;
using Abp.UI.Inputs;

namespace Peltafen.Compliance
{
    /// <summary>
    /// The main application's features: "People", the people module whose descriptive tables the
    /// descriptive providers offer per enabled feature (on unless the host turns it off for a
    /// tenant), "App.TFTModule", the documents module, and "App.MaxUserCount", the tenant's user limit.
    /// </summary>
    public class ComplianceFeatureProvider : FeatureProvider
    {
        public override void SetFeatures(IFeatureDefinitionContext context)
        {
            context.Create("People", "true", new LocalizableString("People", "People"));

            // The documents module (DocumentAppService): off until the host enables it for a tenant.
            if (context.GetOrNull("App.TFTModule") == null)
            {
                context.Create("App.TFTModule", "false", new LocalizableString("TFTModule", "Compliance"), inputType: new CheckboxInputType());
            }

            // The most users a tenant may have (UserPolicy): 0, the default, is no limit.
            context.Create("App.MaxUserCount", "0", new LocalizableString("MaxUserCount", "Compliance"), inputType: new SingleLineStringInputType(new NumericValueValidator(0, int.MaxValue)));
        }
    }
}
