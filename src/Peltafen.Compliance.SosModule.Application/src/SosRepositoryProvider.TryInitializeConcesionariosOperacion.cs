/*
 * Builds an in-memory description of one table, ConcesionariosOperacion in the Sos schema, as a
 * Repository holding forty column definitions. Each column definition has a logical name, a
 * physical column name, a data type and, where set, a text length, nullability, mandatory
 * validation and an information-kind tag. A single private method in this part of the partial
 * provider class does the work and reports the outcome Try-style, as a bool result plus the built
 * object through an out parameter. Most user-facing names come from calls to L, and every other
 * property is a literal. No data is read or written here.
 */
using Abp.Dependency;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosRepositoryProvider : RepositoryProvider, ITransientDependency
    {
        /// <summary>
        /// Returns true with a fully populated definition, or false with null when building it
        /// throws. Callers should test the result before touching the out value, because on failure
        /// it is null rather than a partial object. The out parameter is assigned on both paths,
        /// which C# requires before either return. Each call builds a fresh Repository and fresh
        /// column objects, so separate calls never share instances, and a caller may modify what it
        /// receives without affecting other calls. Nothing is cached, so repeated calls repeat
        /// every call to L.
        /// </summary>
        private bool TryInitialize_SosConcesionariosOperacion(out Repository repository)
        {
            // The try covers the whole object initializer, including each call to L. An exception
            // thrown by any of those calls, or by any constructor or property setter in the tree,
            // lands in the catch below. The assignment to repository happens only after the entire
            // initializer has evaluated, so a throw partway through never leaves a half-built
            // object in the out parameter. The exception itself is not logged, inspected or
            // rethrown, so its type and message never reach the caller, who sees only the false
            // result.
            try
            {
                // Name and Alias are the same literal, while DisplayName is whatever L returns, so
                // only DisplayName is not fixed text. Schema and TableOrViewName together give the
                // physical source, Sos and ConcesionariosOperacion. Of the forty columns that
                // follow, nineteen carry Mandatory validation and nineteen are IsNullable.
                // AcumulatorInfo and BusinessRulesIdentfier set neither, leaving both at the
                // RepositoryColumn defaults. Four columns carry an InformationKind tag, and the
                // tag text need not match the column: EmpresaTransaccionId is tagged
                // SosEmpresaOperacionId and declared Integer, whereas PersonId and CuentaId are
                // ForeignKeyId.
                repository = new Repository()
                {
                    Name = "SosConcesionariosOperacion",
                    DisplayName = L("SosConcesionariosOperacion.Caption"),
                    Alias = "SosConcesionariosOperacion",
                    Schema = "Sos",
                    TableOrViewName = "ConcesionariosOperacion",
                    Categories = "",
                    Columns = new RepositoryColumnCollection
                    {
                        new RepositoryColumn()
                        {
                            // Id is Text limited to 128 characters rather than an integer, and it
                            // is mandatory and internal; ExpansionFromId is declared with the same
                            // type and length but is nullable. Throughout the list, every column
                            // whose Name is a plain literal is marked IsInternal, and every column
                            // whose Name comes from L is not. For visible columns, Name therefore
                            // depends on L while ColumnName always holds the fixed physical name,
                            // making ColumnName the dependable key for stored fields. Other Text
                            // limits are 20 for Dominio, 30 for NumeroFactura and NumeroRecibo,
                            // 255 for Comentarios and 128 for the rest; DynamicText columns carry
                            // no length.
                            Name = "Id",
                            ColumnName = "Id",
                            DataType = DataType.Text,
                            IsInternal = true,
                            CharacterLength = 128,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = "TenantId",
                            ColumnName = "TenantId",
                            DataType = DataType.Integer,
                            IsInternal = true,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = "EsManual",
                            ColumnName = "EsManual",
                            DataType = DataType.Boolean,
                            IsInternal = true,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.Expansion.Caption"),
                            ColumnName = "Expansion",
                            DataType = DataType.Integer,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = "ExpansionFromId",
                            ColumnName = "ExpansionFromId",
                            DataType = DataType.Text,
                            IsInternal = true,
                            CharacterLength = 128,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = "ExpansionConfig",
                            ColumnName = "ExpansionConfig",
                            DataType = DataType.DynamicText,
                            IsInternal = true,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = "AcumulatorInfo",
                            ColumnName = "AcumulatorInfo",
                            DataType = DataType.DynamicText,
                            IsInternal = true
                        },
                        new RepositoryColumn()
                        {
                            Name = "AlertConfigurations",
                            ColumnName = "AlertConfigurations",
                            DataType = DataType.DynamicText,
                            IsInternal = true,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.OperacionNro.Caption"),
                            ColumnName = "OperacionNro",
                            DataType = DataType.Text,
                            CharacterLength = 128,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.OperacionTipoId.Caption"),
                            ColumnName = "OperacionTipoId",
                            DataType = DataType.ForeignKeyId,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.FechaOperacion.Caption"),
                            ColumnName = "FechaOperacion",
                            DataType = DataType.Date,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.FechaInformacion.Caption"),
                            ColumnName = "FechaInformacion",
                            DataType = DataType.Date,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.PersonId.Caption"),
                            ColumnName = "PersonId",
                            DataType = DataType.ForeignKeyId,
                            InformationKind = "PersonId",
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.CuentaId.Caption"),
                            ColumnName = "CuentaId",
                            DataType = DataType.ForeignKeyId,
                            IsNullable = true,
                            InformationKind = "SosCuentaId"
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.ProductoId.Caption"),
                            ColumnName = "ProductoId",
                            DataType = DataType.ForeignKeyId,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.MonedaOperacionId.Caption"),
                            ColumnName = "MonedaOperacionId",
                            DataType = DataType.ForeignKeyId,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.MontoMonedaOperacion.Caption"),
                            ColumnName = "MontoMonedaOperacion",
                            DataType = DataType.MoneyAmount,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.MontoMonedaLocal.Caption"),
                            ColumnName = "MontoMonedaLocal",
                            DataType = DataType.MoneyAmount,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.Coeficiente.Caption"),
                            ColumnName = "Coeficiente",
                            DataType = DataType.Decimal,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.EmpresaTransaccionId.Caption"),
                            ColumnName = "EmpresaTransaccionId",
                            DataType = DataType.Integer,
                            InformationKind = "SosEmpresaOperacionId",
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.SucursalTransaccionId.Caption"),
                            ColumnName = "SucursalTransaccionId",
                            DataType = DataType.Integer,
                            IsNullable = true,
                            InformationKind = "SosSucursalOperacionId"
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.PersonIntervinienteId.Caption"),
                            ColumnName = "PersonIntervinienteId",
                            DataType = DataType.ForeignKeyId,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.Dominio.Caption"),
                            ColumnName = "Dominio",
                            DataType = DataType.Text,
                            CharacterLength = 20,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.FechaFactura.Caption"),
                            ColumnName = "FechaFactura",
                            DataType = DataType.Date,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.NumeroFactura.Caption"),
                            ColumnName = "NumeroFactura",
                            DataType = DataType.Text,
                            CharacterLength = 30,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.NumeroRecibo.Caption"),
                            ColumnName = "NumeroRecibo",
                            DataType = DataType.Text,
                            CharacterLength = 30,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.MontoFactura.Caption"),
                            ColumnName = "MontoFactura",
                            DataType = DataType.MoneyAmount,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.MontoCheque.Caption"),
                            ColumnName = "MontoCheque",
                            DataType = DataType.MoneyAmount,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.MontoDeposito.Caption"),
                            ColumnName = "MontoDeposito",
                            DataType = DataType.MoneyAmount,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.MontoEfectivo.Caption"),
                            ColumnName = "MontoEfectivo",
                            DataType = DataType.MoneyAmount,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.MontoFinanciado.Caption"),
                            ColumnName = "MontoFinanciado",
                            DataType = DataType.MoneyAmount,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.MontoTomaUsado.Caption"),
                            ColumnName = "MontoTomaUsado",
                            DataType = DataType.MoneyAmount,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.MontoTransferencia.Caption"),
                            ColumnName = "MontoTransferencia",
                            DataType = DataType.MoneyAmount,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = L("SosConcesionariosOperacion.Comentarios.Caption"),
                            ColumnName = "Comentarios",
                            DataType = DataType.Text,
                            CharacterLength = 255,
                            IsNullable = true
                        },
                        new RepositoryColumn()
                        {
                            Name = "BusinessRulesIdentfier",
                            ColumnName = "BusinessRulesIdentfier",
                            DataType = DataType.Text,
                            IsInternal = true,
                            CharacterLength = 128
                        },
                        new RepositoryColumn()
                        {
                            Name = "SkipBusinessRules0",
                            ColumnName = "SkipBusinessRules0",
                            DataType = DataType.Boolean,
                            IsInternal = true,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = "BusinessRules0",
                            ColumnName = "BusinessRules0",
                            DataType = DataType.Boolean,
                            IsInternal = true,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = "BusinessRules1",
                            ColumnName = "BusinessRules1",
                            DataType = DataType.Boolean,
                            IsInternal = true,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = "CreationTime",
                            ColumnName = "CreationTime",
                            DataType = DataType.Date,
                            IsInternal = true,
                            Validation = new ValidationProperties()
                            {
                                Mandatory = true
                            }
                        },
                        new RepositoryColumn()
                        {
                            Name = "CreatorUserId",
                            ColumnName = "CreatorUserId",
                            DataType = DataType.ForeignKeyId,
                            IsInternal = true,
                            IsNullable = true
                        }
                    }
                };
            }
            catch
            {
                // The out parameter must be set before returning from the catch, and null is used
                // instead of any partially built definition. The bare catch takes every exception
                // type, so a failure in any single column definition discards the whole repository
                // rather than yielding a definition missing that column. There is no retry, and
                // nothing records which column or which call caused the failure.
                repository = null;
                // False is the only failure signal the caller receives. Together with the null out
                // value, it tells the caller to skip or handle this repository rather than use it.
                // A caller that ignores the result and dereferences the out value would meet null
                // here.
                return false;
            }
            // Reached only when the initializer completed without throwing, because the catch
            // returns before this point and the try body has no other exit. At this point
            // repository holds all forty columns in the order declared above. Consumers that walk
            // the collection see the internal bookkeeping fields first, the business fields next,
            // and the business-rule flags and audit fields CreationTime and CreatorUserId last.
            return true;
        }
    }
}
