/*
 * Holds the module's fixed string keys: a localization source name and a schema name (both "RO"),
 * descriptive-type keys, setting names, matrix size values, permission names, a feature name and a
 * root parent id. Every member is const, so its value is copied into each assembly that uses it at
 * compile time, and changing one requires recompiling those assemblies.
 */
namespace Peltafen.Compliance.RoModule;

public static class Consts
{
    public const string LocalizationSourceName = "RO";
    public const string SchemaName = "RO";

    /// <summary>
    /// All four keys begin with "RiesgoOperativo.", the same text as Features.RiesgoOperativo.
    /// </summary>
    public static class DescriptivesKeys
    {
        public const string RiskCategory = "RiesgoOperativo.RiskCategory";
        public const string BusinessUnit = "RiesgoOperativo.BusinessUnit";
        public const string TipoMitigante = "RiesgoOperativo.TipoMitigante";
        public const string TipoMotivoFactor = "RiesgoOperativo.TipoMotivoFactor";
    }

    public static class SettingNames
    {
        public const string Ro_Default_Risk_Evaluation_Workflow = "Ro.Default.Risk.Evaluation.Workflow";
        public const string Ro_Default_Control_Ejecucion_Workflow = "Ro.Default.Control.Ejecucion.Workflow";
        public const string Ro_Evaluation_Matrix_Size = "Ro.Evaluation.Matrix.Size";
    }

    /// <summary>
    /// These are plain strings, so any code that compares them must match the exact text, such as
    /// "3x3" with a lowercase x.
    /// </summary>
    public static class EvaluationMatrixSizes
    {
        public const string ThreeByThree = "3x3";
        public const string FiveByFive = "5x5";
    }

    public static class Permissions
    {
        public const string Ro_Host = "Ro.Host";

        public const string Ro_Tenant = "Ro.Tenant";
        public const string Ro_Tenant_RiskMap = "Ro.Tenant.RiskMap";
        public const string Ro_Tenant_RiskMap_Manager = "Ro.Tenant.RiskMap.Manager";
        public const string Ro_Tenant_Configuration_Manager = "Ro.Tenant.Configuration.Manager";
    }

    public static class Features
    {
        public const string RiesgoOperativo = "RiesgoOperativo";
    }

    public const string RiskMapRootParentId = "__root__";
}
