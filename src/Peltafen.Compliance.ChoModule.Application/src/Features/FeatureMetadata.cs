using System;
using Abp.Localization;

namespace Peltafen.Compliance.Features
{
    /// <summary>
    /// Display hints kept on a feature definition under the "FeatureMetadata" key: how a stored
    /// value is shown (e.g. "0" as unlimited) and whether the feature is listed on the pricing
    /// table.
    /// </summary>
    public class FeatureMetadata
    {
        public Func<string, ILocalizableString> ValueTextNormalizer { get; set; }

        public bool IsVisibleOnPricingTable { get; set; }
    }
}
