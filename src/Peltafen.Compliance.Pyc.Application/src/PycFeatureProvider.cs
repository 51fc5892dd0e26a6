using Abp.Application.Features;
using Abp.Localization;
using Abp.UI.Inputs;

namespace Peltafen.Compliance.Pyc.Application
{
    /// <summary>
    /// The Pyc module's feature, "App.PycModule": off until the host enables it for a tenant.
    /// </summary>
    public class PycFeatureProvider : FeatureProvider
    {
        private static ILocalizableString L(string name)
        {
            return new LocalizableString(name, "Pyc");
        }

        public override void SetFeatures(IFeatureDefinitionContext context)
        {
            context.Create("App.PycModule", "false", L("PycModule"), inputType: new CheckboxInputType());
        }
    }
}
