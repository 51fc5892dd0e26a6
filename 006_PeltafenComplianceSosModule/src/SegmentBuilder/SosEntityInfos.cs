// The repositories and columns that the Psp/Sgr pick lists of SosSegmentedInfoService.4 name
// through constants (repository names of SosRepositoryProvider / CommonsRepositoryProvider).
namespace Peltafen.Compliance.Sos.Core.SosOperacions.PspOperacions
{
    /// <summary>Sos.PspOperacion (015 SosPspOperacion).</summary>
    public static class EntityPspInfo
    {
        public const string tableName = "SosPspOperacion";
        public const string cliId = "PersonId";
        public const string operacionNro = "OperacionNro";
    }
}

namespace Peltafen.Compliance.Sos.Core.SosOperacions.SgrOperacions
{
    /// <summary>The operation types of Sos.SgrOperacion (Commons.Descriptive rows).</summary>
    public static class EntitySgrOperacionCatalogTypeIdInfo
    {
        public const string tableName = "Commons.Descriptive";
        public const string colId = "OperacionTipoId";
    }

    /// <summary>The products of Sos.SgrOperacion (Commons.Descriptive rows).</summary>
    public static class EntitySgrProductoCatalogTypeInfo
    {
        public const string tableName = "Commons.Descriptive";
        public const string colId = "ProductoId";
    }
}
