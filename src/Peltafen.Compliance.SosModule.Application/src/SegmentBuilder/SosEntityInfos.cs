// The repositories and columns that the Psp/Sgr pick lists and the Sgr rule segment of
// SosSegmentedInfoService.PspAndSgrOperacion name through constants (repository names of SosRepositoryProvider /
// CommonsRepositoryProvider).
namespace Peltafen.Compliance.Sos.Core.SosOperacions.PspOperacions
{
    /// <summary>Sos.PspOperacion (SosModule.Core's SosPspOperacion).</summary>
    public static class EntityPspInfo
    {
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

    // The objects the Sgr rule segment (BuildForRule_SgrOperacionAsync) joins, named as its data
    // set links take them ("Schema.Table", a third part being the alias). The payment type and the
    // code rows are in no entity here; their names are the ones the rule segment's columns use.

    /// <summary>Sos.SgrOperacion (SosModule.Core's SosSgrOperacion).</summary>
    public static class EntitySgrInfo
    {
        public const string tableName = "Sos.SgrOperacion";
        public const string colId = "Id";
        public const string colEntidadId = "PersonId";
        public const string colOperacionTipoId = "OperacionTipoId";
        public const string colTipoPagoId = "TipoPagoId";
    }

    /// <summary>The code row (Commons.Descriptive) of an Sgr operation type.</summary>
    public static class EntitySgrOperacionCatalogCodIdInfo
    {
        public const string tableName = "Commons.Descriptive.OperacionTipoCodId";
        public const string colId = "Id";
        public const string colOperacionTipoId = "OperacionTipoCodId";
    }

    /// <summary>The payment types of Sgr operations.</summary>
    public static class EntitySgrTipoPagoTypeIdInfo
    {
        public const string tableName = "Sgr.TipoPago";
        public const string colId = "Id";
    }

    /// <summary>The code row (Commons.Descriptive) of an Sgr payment type.</summary>
    public static class EntitySgrTipoPagoCodIdInfo
    {
        public const string tableName = "Commons.Descriptive.TipoPagoCodId";
        public const string colId = "Id";
        public const string colTipoPagoId = "TipoPagoCodId";
    }
}

namespace Peltafen.Compliance.Sos.Core.SosPerson.IndividualOutput
{
    /// <summary>The person's output row: People.Customer (repository People.Customer.Output).</summary>
    public static class EntityIndividualOutputInfo
    {
        public const string tableName = "People.Customer.Output";
        public const string colId = "PersonId";
    }
}
