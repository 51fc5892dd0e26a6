using Abp.Configuration.Startup;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.Localization
{
    /// <summary>
    /// Adds the localization sources that the modules name, each read from its XML dictionary (the
    /// Ro module adds its "RO" source itself, the Ldi module its "Ldi" source, the Cho module its "Cho"
    /// source).
    /// </summary>
    public static class ComplianceLocalizationConfigurer
    {
        public static readonly string[] SourceNames =
        {
            "Agent", "Auditing", "Commons", "Compliance", "Data", "Globals", "Maintenance", "People", "Pyc", "RiskMatrix", "Workflows"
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
