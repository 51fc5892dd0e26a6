/*
 * Declares the tenant feature that turns the Ro module on. Its display text comes from the RO
 * localization source.
 */
using Abp.Application.Features;
using Abp.Localization;

namespace Peltafen.Compliance.RoModule;

public class RoFeatureProvider : FeatureProvider
{
    private static ILocalizableString L(string n) => new LocalizableString(n, "RO");

    public override void SetFeatures(IFeatureDefinitionContext context)
    {
        // The default "false" leaves the feature off until it is enabled for a tenant.
        context.Create(nameof(Consts.Features.RiesgoOperativo), "false", L(nameof(Consts.Features.RiesgoOperativo)), L("RiesgoOperativo.Description"));
    }
}
