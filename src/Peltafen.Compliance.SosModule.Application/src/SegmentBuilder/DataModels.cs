// The schema and class names that SosSegmentedInfoService.AlycAndBankingOperacion's rule builders
// (BuildForRule_AlycOperacionAsync / BuildForRule_BankingOperacionAsync) name the objects of
// their select by.
namespace Peltafen.Compliance.SosModule.DataModels
{
    /// <summary>
    /// Holds only the Sos schema name. A second static class named Database, in
    /// Peltafen.Compliance.Data.DataModels below, holds the People and Commons schemas, so code
    /// that imports both namespaces must qualify which Database it means.
    /// </summary>
    public static class Database
    {
        public const string Sos = "Sos";
    }
}

namespace Peltafen.Compliance.Data.DataModels
{
    /// <summary>
    /// The schema constant here is "Commons" in the plural, while the class grouping the shared
    /// lookup class names below is Common, in the singular.
    /// </summary>
    public static class Database
    {
        public const string People = "People";
        public const string Commons = "Commons";
    }

    public static class People
    {
        public static class Customer
        {
            public const string ClassName = "Customer";
        }
    }

    public static class Common
    {
        public static class Producto
        {
            public const string ClassName = "Producto";
        }

        public static class OrigenFondos
        {
            public const string ClassName = "OrigenFondos";
        }

        public static class ModalidadPago
        {
            public const string ClassName = "ModalidadPago";
        }
    }
}
