/*
 * Builds the metadata description of the AlycOperacion table in the Sos schema as a Repository
 * object, for SosRepositoryProvider, a RepositoryProvider that ABP registers as a transient
 * dependency through ITransientDependency. A single private method fills in the repository's
 * identity fields and a RepositoryColumnCollection of 36 column definitions. Each column
 * definition gives a name, the database column name and a DataType, plus length, nullability, the
 * internal flag and mandatory validation where they apply. Internal bookkeeping columns carry
 * literal names, while user-facing columns take their names from L with a
 * "SosAlycOperacion.<Column>.Caption" key. The method reports success through a bool and hands the
 * definition out through an out parameter, so an error while building turns into a false return
 * instead of an exception.
 */
using Abp.Dependency;
using Peltafen.Compliance.Data;
using Repository = Peltafen.Compliance.Data.Repository;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosRepositoryProvider : RepositoryProvider, ITransientDependency
    {
        /// <summary>
        /// Follows the try pattern. On success, repository holds the fully populated definition and
        /// the result is true. If anything in building it throws, repository is null and the result
        /// is false. Nothing is cached or stored on the instance, so each call builds a new
        /// Repository and new column objects, and calls L again for every caption key. A caller
        /// that gets true can, for example, find OperacionNro defined as LongText with
        /// CharacterLength 128 and Mandatory validation.
        /// </summary>
        private bool TryInitialize_SosAlycOperacion(out Repository repository)
        {
            #region SosAlycOperacion

            // The try covers the whole object initializer, including every L call and every column
            // added to the collection. A failure in any one of them therefore discards the partly
            // built definition instead of handing out a repository that lacks some columns.
            try
            {
                // Name and Alias are both the literal "SosAlycOperacion". Schema and
                // TableOrViewName name the backing Sos schema and AlycOperacion table or view, and
                // DisplayName is the only repository-level field passed through L. Because of how
                // object initializers work, repository is assigned only after every property and
                // column below has been set. Types by role: Money for the two Monto columns,
                // Amount for Coeficiente, Document for ExpansionConfig and AcumulatorInfo, and
                // DateTime for the four Fecha columns and CreationTime. PaisTransaccionId is the
                // only column with HasOptions.
                repository = new Repository
                {
                    Name = "SosAlycOperacion",
                    DisplayName = L("SosAlycOperacion.Caption"),
                    Alias = "SosAlycOperacion",
                    Schema = "Sos",
                    TableOrViewName = "AlycOperacion",
                    Categories = "",

                    Columns = new RepositoryColumnCollection
                {
                    new()
                    {
                            // The columns follow a fixed pattern. The nine internal ones (Id,
                            // TenantId, EsManual, ExpansionFromId, ExpansionConfig,
                            // AcumulatorInfo, BusinessRules0, CreationTime, CreatorUserId) use the
                            // column name itself as Name and set IsInternal. Every other column
                            // gets Name from L with "SosAlycOperacion.<ColumnName>.Caption".
                            // Required columns carry ValidationProperties with Mandatory set,
                            // while optional ones set IsNullable instead, and CreatorUserId is the
                            // only column with neither. Every LongText column sets
                            // CharacterLength: 128 for most, 100 for Cotizacion and 256 for
                            // BeneficiarioIdentification.
                            Name = "Id",
                        ColumnName = "Id",
                        DataType = DataType.LongText,
                        IsInternal = true,
                        CharacterLength = 128,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = "TenantId",
                        ColumnName = "TenantId",
                        DataType = DataType.Numeric,
                        IsInternal = true,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = "EsManual",
                        ColumnName = "EsManual",
                        DataType = DataType.YesNo,
                        IsInternal = true,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.Expansion.Caption"),
                        ColumnName = "Expansion",
                        DataType = DataType.Numeric,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = "ExpansionFromId",
                        ColumnName = "ExpansionFromId",
                        DataType = DataType.LongText,
                        IsInternal = true,
                        IsNullable = true,
                        CharacterLength = 128
                    },
                    new()
                    {
                            Name = "ExpansionConfig",
                        ColumnName = "ExpansionConfig",
                        DataType = DataType.Document,
                        IsInternal = true,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = "AcumulatorInfo",
                        ColumnName = "AcumulatorInfo",
                        DataType = DataType.Document,
                        IsInternal = true,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.OperacionNro.Caption"),
                        ColumnName = "OperacionNro",
                        DataType = DataType.LongText,
                        CharacterLength = 128,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.OperacionTipoId.Caption"),
                        ColumnName = "OperacionTipoId",
                        DataType = DataType.Autoincrement,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.FechaOperacion.Caption"),
                        ColumnName = "FechaOperacion",
                        DataType = DataType.DateTime,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.FechaInformacion.Caption"),
                        ColumnName = "FechaInformacion",
                        DataType = DataType.DateTime,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.FechaConcertacion.Caption"),
                        ColumnName = "FechaConcertacion",
                        DataType = DataType.DateTime,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.FechaLiquidacion.Caption"),
                        ColumnName = "FechaLiquidacion",
                        DataType = DataType.DateTime,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.BoletoId.Caption"),
                        ColumnName = "BoletoId",
                        DataType = DataType.Autoincrement,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.PersonId.Caption"),
                        ColumnName = "PersonId",
                        DataType = DataType.Autoincrement,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.CuentaId.Caption"),
                        ColumnName = "CuentaId",
                        DataType = DataType.Autoincrement,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.ProductoId.Caption"),
                        ColumnName = "ProductoId",
                        DataType = DataType.Autoincrement,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.OrigenFondosId.Caption"),
                        ColumnName = "OrigenFondosId",
                        DataType = DataType.Autoincrement,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.ModalidadPagoId.Caption"),
                        ColumnName = "ModalidadPagoId",
                        DataType = DataType.Autoincrement,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.OficialCuentaUserId.Caption"),
                        ColumnName = "OficialCuentaUserId",
                        DataType = DataType.Autoincrement,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.MonedaOperacionId.Caption"),
                        ColumnName = "MonedaOperacionId",
                        DataType = DataType.Autoincrement,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.MontoMonedaOperacion.Caption"),
                        ColumnName = "MontoMonedaOperacion",
                        DataType = DataType.Money,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.MontoMonedaLocal.Caption"),
                        ColumnName = "MontoMonedaLocal",
                        DataType = DataType.Money,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.Coeficiente.Caption"),
                        ColumnName = "Coeficiente",
                        DataType = DataType.Amount,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.EmpresaTransaccionId.Caption"),
                        ColumnName = "EmpresaTransaccionId",
                        DataType = DataType.Numeric,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.SucursalTransaccionId.Caption"),
                        ColumnName = "SucursalTransaccionId",
                        DataType = DataType.Numeric,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.PaisTransaccionId.Caption"),
                        ColumnName = "PaisTransaccionId",
                        DataType = DataType.Autoincrement,
                        HasOptions = true,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.CodigoSwift.Caption"),
                        ColumnName = "CodigoSwift",
                        DataType = DataType.LongText,
                        CharacterLength = 128,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.BancoCorresponsal.Caption"),
                        ColumnName = "BancoCorresponsal",
                        DataType = DataType.LongText,
                        CharacterLength = 128,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.BancoGirado.Caption"),
                        ColumnName = "BancoGirado",
                        DataType = DataType.LongText,
                        CharacterLength = 128,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.Cotizacion.Caption"),
                        ColumnName = "Cotizacion",
                        DataType = DataType.LongText,
                        CharacterLength = 100,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.BeneficiarioIdentification.Caption"),
                        ColumnName = "BeneficiarioIdentification",
                        DataType = DataType.LongText,
                        CharacterLength = 256,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = L("SosAlycOperacion.BeneficiarioIdentificationTypeId.Caption"),
                        ColumnName = "BeneficiarioIdentificationTypeId",
                        DataType = DataType.Autoincrement,
                        IsNullable = true
                    },
                    new()
                    {
                            Name = "BusinessRules0",
                        ColumnName = "BusinessRules0",
                        DataType = DataType.YesNo,
                        IsInternal = true,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = "CreationTime",
                        ColumnName = "CreationTime",
                        DataType = DataType.DateTime,
                        IsInternal = true,
                        Validation = new ValidationProperties{
                            Mandatory = true,

                        }
                    },
                    new()
                    {
                            Name = "CreatorUserId",
                        ColumnName = "CreatorUserId",
                        DataType = DataType.Autoincrement,
                        IsInternal = true
                    },
                }
                };
                // This line is reached only when the whole initializer, all 36 columns included,
                // ran without an exception. A true result therefore always comes with a non-null,
                // fully built repository.
                return true;
            }
            catch
            {
                // C# requires an out parameter to be assigned on every path before the method
                // returns, and the initializer's own assignment never ran when control arrives
                // here. Null is therefore set explicitly, and callers must check the bool before
                // touching repository.
                repository = null;
                // The caught exception is not rethrown, logged or passed on. False is the only
                // signal of failure, and neither the cause nor the column that failed is available
                // to the caller.
                return false;
            }
            #endregion
        }
    }
}
