using Abp.Configuration.Startup;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.Localization
{
    /// <summary>
    /// Adds the localization sources that the modules name, each read from its XML dictionary.
    /// </summary>
    public static class ComplianceLocalizationConfigurer
    {
        public static readonly string[] SourceNames =
        {
            "Agent", "Cho", "Commons", "Compliance", "Data", "Ldi", "Maintenance", "People", "RO", "RiskMatrix", "Sos", "Workflows"
        };

        public static void Configure(ILocalizationConfiguration localizationConfiguration)
        {
            foreach (var sourceName in SourceNames)
            {
                localizationConfiguration.Sources.Add(
                    new DictionaryBasedLocalizationSource(
                        sourceName,
                        new XmlEmbeddedFileLocalizationDictionaryProvider(
                            typeof(ComplianceLocalizationConfigurer).GetAssembly(),
                            "Peltafen.Compliance.Localization.Sources." + sourceName + ".")));
            }
        }
    }
}
