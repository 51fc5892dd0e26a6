using Abp.Localization;

namespace Peltafen.Compliance
{
    internal static partial class CustomDtoMapper
    {
        /// <summary>
        /// The text of a key of the "Compliance" localization source.
        /// </summary>
        private static string L(string name)
        {
            return LocalizationHelper.GetString(ComplianceConsts.LocalizationSourceName, name);
        }

        /// <summary>
        /// True when the text is a key of the "Compliance" localization source (so it is shown
        /// translated).
        /// </summary>
        private static bool IsLocalizableString(this string text)
        {
            return !string.IsNullOrWhiteSpace(text)
                && LocalizationHelper.GetSource(ComplianceConsts.LocalizationSourceName).GetStringOrNull(text, tryDefaults: false) != null;
        }
    }
}
