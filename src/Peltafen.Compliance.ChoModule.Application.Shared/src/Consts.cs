/*
 * Central constants for the module: the schema and localization source name, string length limits,
 * feature names and permission names. Most names are built from SchemaName, so they share its
 * "Cho" prefix.
 */
namespace Peltafen.Compliance.ChoModule;

public static class Consts
{
    public const string SchemaName = "Cho";
    public const string LocalizationSourceName = "Cho";

    public static class RepositorioConsts
    {
        /// <summary>
        /// Maximum string lengths for repository fields, from 5 up to 191 characters.
        /// </summary>
        public const int Max5CharLength = 5;
        public const int Max20CharLength = 20;
        public const int Max50CharLength = 50;
        public const int Max100CharLength = 100;
        public const int Max150CharLength = 150;
        public const int Max191CharLength = 191;
    }

    public static class ChoFeatures
    {
        public const string ModuleFeature = $"{SchemaName}";
        /// <summary>
        /// The tier values are bare words without the schema prefix, unlike the dotted names below.
        /// </summary>
        public const string BronzeFeature = "bronce";

        public const string SilverFeature = "plata";

        public const string GoldFeature = "oro";

        public const string NSEEnabled = $"{SchemaName}.NSEEnabled";
        public const string PlanSelected = $"{SchemaName}.PlanSelected";
        public const string PremiumFeature = "premium";
        /// <summary>
        /// Prefixed names expand at compile time, e.g. "Cho.MaximumMonthQueriesCount".
        /// </summary>
        public const string MaximumMonthQueriesCount =  $"{SchemaName}.MaximumMonthQueriesCount";
        public const string AlertSuscriptionOverflow =  $"{SchemaName}.AlertSuscriptionOverflow";
        public const string StopSuscriptionOverflow =  $"{SchemaName}.StopSuscriptionOverflow";
        public const string SuscriptionOverflowMethodSelected = $"{SchemaName}.SuscriptionOverflowMethodSelected";
        public const string ChoFeatureOtherCountries = $"{SchemaName}.ChoFeatureOtherCountries";
    }

    public static class Permissions
    {
        public const string Cho_Host = $"{SchemaName}.Host";
        /// <summary>
        /// Written as literals, but equal to what the prefix would give, since SchemaName is "Cho".
        /// </summary>
        public const string Cho_Host_Settings = "Cho.Host.Settings";
        public const string Cho_Host_Rpt_Other_Countries = "Cho.Host.Rpt_Other_Countries";
        /// <summary>
        /// Equals "Cho", the same string as ChoFeatures.ModuleFeature.
        /// </summary>
        public const string Cho_Tenant = SchemaName;
        public const string Cho_Tenant_BatchConfig = $"{SchemaName}.Tenant.BatchConfig";
        public const string Cho_Tenant_BatchConfigDetails = $"{SchemaName}.Tenant.BatchConfigDetails";
        public const string Cho_Tenant_PersonBatchControlRecord = $"{SchemaName}.Tenant.PersonBatchControlRecord";
    }
}
