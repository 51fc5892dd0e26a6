/*
 * Defines a three-level feature tree for ABP's feature system: a root, a businesses node under it,
 * and seven business-line features, each defaulting to "false" with a localized display name.
 */
using Abp.Application.Features;
using Abp.Localization;

namespace Peltafen.Compliance.SosModule
{
	public class SosFeatureProvider : FeatureProvider
	{
		/// <summary>
		/// Uses the feature name itself as the key in the Sos localization source.
		/// </summary>
		private static ILocalizableString L(string n) => new LocalizableString(n, "Sos");

		public override void SetFeatures(IFeatureDefinitionContext context)
		{
			// The variable holds the returned child, not the root, so the features added below
			// nest under Sos.Businesses.
			var sos = context.Create("Sos", "false", L("Sos"))
			.CreateChildFeature("Sos.Businesses", "false", L("Sos.Businesses"));

			sos.CreateChildFeature("Sos.Businesses.Alyc", "false", L("Sos.Businesses.Alyc"));
			sos.CreateChildFeature("Sos.Businesses.Assurance", "false", L("Sos.Businesses.Assurance"));
			sos.CreateChildFeature("Sos.Businesses.Banking", "false", L("Sos.Businesses.Banking"));
			sos.CreateChildFeature("Sos.Businesses.Concesionarios", "false", L("Sos.Businesses.Concesionarios"));
			sos.CreateChildFeature("Sos.Businesses.Cva", "false", L("Sos.Businesses.Cva"));
			sos.CreateChildFeature("Sos.Businesses.Psp", "false", L("Sos.Businesses.Psp"));
			sos.CreateChildFeature("Sos.Businesses.Sgr", "false", L("Sos.Businesses.Sgr"));
		}
	}
}
