/*
 * Constant names of the Ldi module: localization and schema names, the client's own source, the
 * export type, permissions, features, limit actions and error codes. Permission and feature names
 * are dot-separated paths, so each child carries its parent's name as a prefix; for example,
 * Ldi.Tenant.Api.Evaluate sits under Ldi.Tenant.Api.
 */
namespace Peltafen.Compliance.LdiModule
{
    public static class Consts
    {
        /// <summary>
        /// The localization source and the database schema share the text "Ldi", but they are
        /// separate constants, so either can change on its own.
        /// </summary>
        public const string LocalizationSourceName = "Ldi";
        public const string SchemaName = "Ldi";
        
        /// <summary>
        /// Type and name that mark sources belonging to the client itself.
        /// </summary>
        public const string ClientOwnSourceType = "OWN";
        public const string ClientOwnSourceName = "CLIENT_OWN_SOURCE";

        /// <summary>
        /// The source the advanced search preselects: every available source.
        /// </summary>
        public static class DefaultSource
        {
            public const string Caption = "All";
        }

        /// <summary>
        /// Type key for batch export configurations.
        /// </summary>
        public const string BatchExportConfigurationType = "Ldi.Batch.ExportConfigurationType";

        /// <summary>
        /// Host permissions start with Ldi.Host and tenant permissions with Ldi.Tenant. The tenant
        /// ones split into Api and Ui branches.
        /// </summary>
        public static class Permissions
        {
            public const string Ldi_Host = "Ldi.Host";

            public const string Ldi_Host_Settings = "Ldi.Host.Settings";

            public const string Ldi_Host_Sources = "Ldi.Host.Sources";

            public const string Ldi_Tenant = "Ldi.Tenant";

            public const string Ldi_Tenant_Api = "Ldi.Tenant.Api";

            public const string Ldi_Tenant_Api_Evaluate = "Ldi.Tenant.Api.Evaluate";

            public const string Ldi_Tenant_Api_SourcesSearch = "Ldi.Tenant.Api.SourcesSearch";

            public const string Ldi_Tenant_Ui = "Ldi.Tenant.Ui";

            public const string Ldi_Tenant_Ui_Config = "Ldi.Tenant.Ui.Config";

            public const string Ldi_Tenant_Ui_Search = "Ldi.Tenant.Ui.Search";
            
            public const string Ldi_Tenant_Ui_Evaluations = "Ldi.Tenant.Ui.Evaluations";
        }
        
        /// <summary>
        /// ModuleFeature is the root. SaaSApi, PremiumFeature and Limits sit below it, and each
        /// country pack feature sits under PremiumFeature.
        /// </summary>
        public static class Features
        {
            public const string ModuleFeature = "Ldi";

            public const string SaaSApi = "Ldi.SaaSApi";

            public const string SaaSApiExternals = "Ldi.SaaSApi.Externals";

            public const string SaaSApiCompliance = "Ldi.SaaSApi.Compliance";

            public const string PremiumFeature = "Ldi.PremiumFeature";

            public const string Noticias = "Ldi.PremiumFeature.Noticias";

            public const string Boletines = "Ldi.PremiumFeature.Boletines";

            public const string Informes = "Ldi.PremiumFeature.Informes";

            /// <summary>
            /// PackColombia has no suffix of its own, while the other packs name theirs as
            /// LdiServiceKind does, as in PackColombiaRUES.
            /// </summary>
            public const string PackColombia = "Ldi.PremiumFeature.PackColombia";

            public const string PackColombiaRF = "Ldi.PremiumFeature.PackColombiaRF";

            public const string PackColombiaRUES = "Ldi.PremiumFeature.PackColombiaRUES";

            public const string PackColombiaAJ = "Ldi.PremiumFeature.PackColombiaAJ";

            public const string PackColombiaCCR = "Ldi.PremiumFeature.PackColombiaCCR";

            public const string PackColombiaBDME = "Ldi.PremiumFeature.PackColombiaBDME";

            public const string PackColombiaRUAF = "Ldi.PremiumFeature.PackColombiaRUAF";

            public const string PackColombiaRUCOM = "Ldi.PremiumFeature.PackColombiaRUCOM";

            public const string PackColombiaDEF = "Ldi.PremiumFeature.PackColombiaDEF";

            public const string PackEcuadorPROJUD = "Ldi.PremiumFeature.PackEcuadorPROJUD";

            public const string PackEcuadorANTPEN = "Ldi.PremiumFeature.PackEcuadorANTPEN";

            public const string PackEcuadorGAFI = "Ldi.PremiumFeature.PackEcuadorGAFI";

            public const string PackArgentinaSO = "Ldi.PremiumFeature.PackArgentinaSO";

            public const string PackArgentinaDC = "Ldi.PremiumFeature.PackArgentinaDC";

            public const string Limits = "Ldi.Limits";

            /// <summary>
            /// Action and limit of monthly evaluations are separate features; the two
            /// LimitsMaxMonthlyEvaluationsAction constants below give the action texts.
            /// </summary>
            public const string LimitsMaxMonthlyEvaluationsAction = "Ldi.Limits.MaxMonthlyEvaluationsAction";

            public const string LimitsMaxMonthlyEvaluationsLimit = "Ldi.Limits.MaxMonthlyEvaluationsLimit";
        }

        /// <summary>
        /// The two actions for the monthly limit: alert the user, or cancel the evaluation.
        /// </summary>
        public const string LimitsMaxMonthlyEvaluationsActionAlert = "AlertUserOnLimit";
        public const string LimitsMaxMonthlyEvaluationsActionCancel = "CancelEvaluationOnLimit";

        /// <summary>
        /// Each code's text equals its constant's name; for example, NotFound is "NotFound".
        /// </summary>
        public static class ErrorCodes
        {
            /// <summary>
            /// Includes the message in the error message and/or details for display to the user
            /// </summary>
            public const string UserReadableMessage = "UserReadableMessage";

            public const string MissingRequiredPropertyValue = "MissingRequiredPropertyValue";

            public const string BadRequest = "BadRequest";

            public const string NotFound = "NotFound";

            public const string ServiceUnavailable = "ServiceUnavailable";

            public const string InvalidIdentification = "InvalidIdentification";

            public const string InvalidConfigurationName = "InvalidConfigurationName";

            public const string InvalidSearchConfigurationSources = "InvalidSearchConfigurationSources";

            public const string EvaluationLimitReached = "EvaluationLimitReached";
        }
    }
}
