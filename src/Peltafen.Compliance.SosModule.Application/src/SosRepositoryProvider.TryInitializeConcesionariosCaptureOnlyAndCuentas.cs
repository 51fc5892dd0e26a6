/*
 * Builds column descriptions for three tables of the Sos schema as Repository objects:
 * ConcesionariosOperacion in a capture-only shape, Cuenta, and CuentaPerson. Each TryInitialize
 * method creates one Repository through an object initializer. The ConcesionariosOperacion method
 * then appends more columns one by one. All three follow the Try pattern: any exception becomes a
 * null repository and a false return instead of reaching the caller. Apart from calls to L, each
 * method depends only on its arguments and builds a new object per call, so the methods need no
 * particular order. Only the ConcesionariosOperacion method takes a flag, spbe, and that flag
 * changes which columns it includes.
 */
using Abp.Dependency;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosRepositoryProvider : RepositoryProvider, ITransientDependency
    {
        /// <summary>
        /// Try to initialize the "SosConcesionariosOperacion.CaptureOnly • SosCapture" repository.
        /// </summary>
        /// <param name="spbe">
        /// When true, the person company columns are left out.
        /// </param>
        /// <param name="repository">
        /// Repository object.
        /// </param>
        /// <returns>
        /// True if the operation succeeded, false otherwise.
        /// </returns>
        bool TryInitialize_SosConcesionariosOperacionCaptureOnly(bool spbe, out Repository repository)
        {
            // The try covers every step that could throw, including each L call and every
            // Columns.Add below. A failure at any point becomes a false return rather than an
            // exception for the caller.
            try
            {
                // repository is assigned only after the whole initializer has finished, including
                // the eight columns listed in it. If an L call throws here, repository stays
                // unassigned until the catch sets it. Name keeps the CaptureOnly suffix, but Alias
                // does not.
                repository = new Repository
                {
                    Name = "SosConcesionariosOperacionCaptureOnly",
                    DisplayName = L("SosConcesionariosOperacion.CaptureOnly"),
                    Alias = "SosConcesionariosOperacion",
                    Schema = "Sos",
                    TableOrViewName = "ConcesionariosOperacion",
                    Categories = "SosCapture",
                    CanBeImported = true,
                    Columns = new()
                    {
                        new()
                        {
                            // Id and TenantId use fixed names instead of L keys and are marked
                            // IsInternal. Here Id is a String of up to 128 characters, while
                            // SosCuenta and SosCuentaPerson declare Id as Integer.
                            Name = "Id",
                            ColumnName = "Id",
                            DataType = DataType.String,
                            IsInternal = true,
                            CharacterLength = 128,
                            Validation = new ValidationProperties {Mandatory = true}
                        },
                        new()
                        {
                            Name = "TenantId",
                            ColumnName = "TenantId",
                            DataType = DataType.Int32,
                            IsInternal = true,
                            Validation = new ValidationProperties {Mandatory = true}
                        },
                        new()
                        {
                            Name = L("SosConcesionariosOperacion.OperacionNro.Caption"),
                            ColumnName = "OperacionNro",
                            DataType = DataType.String,
                            CharacterLength = 128,
                            Validation = new ValidationProperties {Mandatory = true}
                        },
                        new()
                        {
                            Name = L("SosConcesionariosOperacion.OperacionTipoId.Caption"),
                            ColumnName = "OperacionTipoId",
                            DataType = DataType.Integer,
                            HasOptions = true,
                            Validation = new ValidationProperties {Mandatory = true}
                        },
                        new()
                        {
                            Name = L("SosConcesionariosOperacion.FechaOperacion.Caption"),
                            ColumnName = "FechaOperacion",
                            DataType = DataType.DateTime,
                            Validation = new ValidationProperties {Mandatory = true}
                        },
                        new()
                        {
                            Name = L("SosConcesionariosOperacion.FechaInformacion.Caption"),
                            ColumnName = "FechaInformacion",
                            DataType = DataType.DateTime,
                            Validation = new ValidationProperties {Mandatory = true}
                        },

                        new()
                        {
                            Name = L("SosConcesionariosOperacion.CaptureOnly.PersonIdentification"),
                            ColumnName = "PersonIdentification",
                            DataType = DataType.String,
                            CharacterLength = 128,
                            Validation = new ValidationProperties {Mandatory = true}
                        },
                        new()
                        {
                            Name = L("SosConcesionariosOperacion.CaptureOnly.PersonIdentificationTypeId"),
                            ColumnName = "PersonIdentificationTypeId",
                            DataType = DataType.Integer,
                            HasOptions = true,
                            Validation = new ValidationProperties {Mandatory = true}
                        },
                    },
                };

                // spbe decides only whether PersonEmpresaId and, further down,
                // PersonIntervEmpresaId are included. With spbe true the list ends with 33
                // columns. With spbe false it ends with 35: 8 from the initializer, 25
                // unconditional adds, plus these two.
                if (!spbe)
                {
                    // This column is appended right after PersonIdentificationTypeId, so with spbe
                    // false the identification, its type and the company column stay next to each
                    // other. With spbe true, CuentaNumero follows the type column directly. When
                    // present, this column is mandatory like the two before it.
                    repository.Columns.Add(new RepositoryColumn
                    {
                        Name = L("SosConcesionariosOperacion.CaptureOnly.PersonEmpresaId"),
                        ColumnName = "PersonEmpresaId",
                        DataType = DataType.Int32,
                        HasOptions = true,
                        Validation = new ValidationProperties {Mandatory = true}
                    });
                }

                // The three Cuenta columns that follow have no Validation, so unlike the person
                // columns above they are not mandatory. CuentaNumero is capped at 30 characters,
                // the same length as NumeroCuenta in SosCuenta.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.CaptureOnly.CuentaNumero"),
                    ColumnName = "CuentaNumero",
                    DataType = DataType.String,
                    CharacterLength = 30,
                });
                // This type column uses DataType.Integer with HasOptions. The company columns,
                // such as CuentaEmpresaId next, use DataType.Int32 instead, which is the same
                // split this file uses for TipoCuentaId and EmpresaId in SosCuenta.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.CaptureOnly.CuentaTipoId"),
                    ColumnName = "CuentaTipoId",
                    DataType = DataType.Integer,
                    HasOptions = true,
                });
                // Same type and options as EmpresaId in SosCuenta, but here it carries no
                // Validation, so a row can leave it empty.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.CaptureOnly.CuentaEmpresaId"),
                    ColumnName = "CuentaEmpresaId",
                    DataType = DataType.Int32,
                    HasOptions = true,
                });

                // ProductoId is optional. MonedaOperacionId and the two Monto columns after it
                // each carry Mandatory validation.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.ProductoId.Caption"),
                    ColumnName = "ProductoId",
                    DataType = DataType.Integer,
                    HasOptions = true,
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.MonedaOperacionId.Caption"),
                    ColumnName = "MonedaOperacionId",
                    DataType = DataType.Integer,
                    HasOptions = true,
                    Validation = new ValidationProperties {Mandatory = true}
                });
                // MontoMonedaOperacion and MontoMonedaLocal are both Decimal and both mandatory,
                // so a captured row needs the operation currency and both amounts filled in.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.MontoMonedaOperacion.Caption"),
                    ColumnName = "MontoMonedaOperacion",
                    DataType = DataType.Decimal,
                    Validation = new ValidationProperties {Mandatory = true}
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.MontoMonedaLocal.Caption"),
                    ColumnName = "MontoMonedaLocal",
                    DataType = DataType.Decimal,
                    Validation = new ValidationProperties {Mandatory = true}
                });
                // Coeficiente is the only Double column in this repository; every other numeric
                // amount here is Decimal. It has no Validation, so it is optional.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.Coeficiente.Caption"),
                    ColumnName = "Coeficiente",
                    DataType = DataType.Double
                });
                // EmpresaTransaccionId is mandatory, but SucursalTransaccionId below is not. A row
                // may therefore carry EmpresaTransaccionId without SucursalTransaccionId.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.EmpresaTransaccionId.Caption"),
                    ColumnName = "EmpresaTransaccionId",
                    DataType = DataType.Int32,
                    HasOptions = true,
                    Validation = new ValidationProperties {Mandatory = true}
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.SucursalTransaccionId.Caption"),
                    ColumnName = "SucursalTransaccionId",
                    DataType = DataType.Int32,
                    HasOptions = true,
                });
                // The PersonInterv columns repeat the shape of the Person columns: a 128-character
                // identification, a type with options, and a company column that depends on spbe.
                // None of them carries Mandatory validation.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.CaptureOnly.PersonIntervIdentification"),
                    ColumnName = "PersonIntervIdentification",
                    DataType = DataType.String,
                    CharacterLength = 128
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.CaptureOnly.PersonIntervIdentificationTypeId"),
                    ColumnName = "PersonIntervIdentificationTypeId",
                    DataType = DataType.Integer,
                    HasOptions = true,
                });

                // This is the same spbe test as above. Both company columns are kept or dropped
                // together, so the list never holds one without the other.
                if (!spbe)
                {
                    repository.Columns.Add(new RepositoryColumn
                    {
                        Name = L("SosConcesionariosOperacion.CaptureOnly.PersonIntervEmpresaId"),
                        ColumnName = "PersonIntervEmpresaId",
                        DataType = DataType.Int32,
                        HasOptions = true,
                    });
                }

                // Dominio is the only mandatory column from here to the end of the list. At 20
                // characters it is also the shortest string column in this repository.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.Dominio.Caption"),
                    ColumnName = "Dominio",
                    DataType = DataType.String,
                    CharacterLength = 20,
                    Validation = new ValidationProperties {Mandatory = true}
                });
                // FechaFactura is an optional DateTime, unlike FechaOperacion and FechaInformacion
                // in the initializer, which are both mandatory.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.FechaFactura.Caption"),
                    ColumnName = "FechaFactura",
                    DataType = DataType.DateTime,
                });
                // NumeroFactura and NumeroRecibo below are optional strings of up to 30 characters
                // each.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.NumeroFactura.Caption"),
                    ColumnName = "NumeroFactura",
                    DataType = DataType.String,
                    CharacterLength = 30,
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.NumeroRecibo.Caption"),
                    ColumnName = "NumeroRecibo",
                    DataType = DataType.String,
                    CharacterLength = 30,
                });
                // The seven Monto columns from here to MontoTransferencia are all optional Decimal
                // columns. This method only declares their types; it sets no relation between them
                // and MontoFactura.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.MontoFactura.Caption"),
                    ColumnName = "MontoFactura",
                    DataType = DataType.Decimal,
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.MontoCheque.Caption"),
                    ColumnName = "MontoCheque",
                    DataType = DataType.Decimal,
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.MontoDeposito.Caption"),
                    ColumnName = "MontoDeposito",
                    DataType = DataType.Decimal,
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.MontoEfectivo.Caption"),
                    ColumnName = "MontoEfectivo",
                    DataType = DataType.Decimal,
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.MontoFinanciado.Caption"),
                    ColumnName = "MontoFinanciado",
                    DataType = DataType.Decimal,
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.MontoTomaUsado.Caption"),
                    ColumnName = "MontoTomaUsado",
                    DataType = DataType.Decimal,
                });
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.MontoTransferencia.Caption"),
                    ColumnName = "MontoTransferencia",
                    DataType = DataType.Decimal,
                });
                // Comentarios is the longest string column in this repository, at 255 characters,
                // and it is optional.
                repository.Columns.Add(new RepositoryColumn
                {
                    Name = L("SosConcesionariosOperacion.Comentarios.Caption"),
                    ColumnName = "Comentarios",
                    DataType = DataType.String,
                    CharacterLength = 255,
                });

                // Added last, with a fixed name and IsInternal like Id and TenantId, so it is
                // present whatever spbe is. Its Name and ColumnName are the same literal.
                repository.Columns.Add(new RepositoryColumn {Name = "BusinessRulesIdentfier", ColumnName = "BusinessRulesIdentfier", DataType = DataType.String, IsInternal = true, CharacterLength = 128});
            }
            catch
            {
                // Throws away any partly built object. If an Add failed after the initializer ran,
                // repository already points at a shorter column list. Resetting it to null keeps
                // callers from ever getting that list, and it also gives the out parameter a value
                // on the path where the initializer itself threw.
                repository = null;
                // A false return always comes with a null repository, so callers can test either
                // one.
                return false;
            }

            // Reached only when every column was added without an exception. repository then holds
            // the full list for the given spbe.
            return true;
        }

        /// <summary>
        /// Try to initialize the "SosCuenta" repository.
        /// </summary>
        /// <param name="repository">
        /// Repository object.
        /// </param>
        /// <returns>
        /// True if the operation succeeded, false otherwise.
        /// </returns>
        bool TryInitialize_SosCuenta(out Repository repository)
        {
            // Same Try pattern as above, but with no flag, so the column set is always the same 18
            // columns.
            try
            {
                // NumeroCuenta, TipoCuentaId and EmpresaId get KeyPosition 1, 2 and 3 in that
                // order, so the key is these three together, not the internal Integer Id. The
                // descriptive columns after them are IsNullable with no Validation. LastActivity
                // gets a caption through L but is still IsInternal. In the audit group, IsDeleted
                // is neither nullable nor Mandatory, while CreationTime is Mandatory.
                repository = new Repository
                {
                    Name = "SosCuenta",
                    DisplayName = L("SosCuenta.Caption"),
                    Alias = "SosCuenta",
                    Schema = "Sos",
                    TableOrViewName = "Cuenta",
                    Categories = "SosCapture",
                    CanBeImported = true,
                    Columns = new()
                    {
                        new() {Name = "Id", ColumnName = "Id", DataType = DataType.Integer, IsInternal = true, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = L("SosCuenta.NumeroCuenta.Caption"), ColumnName = "NumeroCuenta", DataType = DataType.String, KeyPosition = 1, CharacterLength = 30, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = L("SosCuenta.TipoCuentaId.Caption"), ColumnName = "TipoCuentaId", DataType = DataType.Integer, KeyPosition = 2, HasOptions = true, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = L("SosCuenta.EmpresaId.Caption"), ColumnName = "EmpresaId", DataType = DataType.Int32, KeyPosition = 3, HasOptions = true, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = L("SosCuenta.Nombre.Caption"), ColumnName = "Nombre", DataType = DataType.String, CharacterLength = 50, IsNullable = true},
                        new() {Name = L("SosCuenta.FechaApertura.Caption"), ColumnName = "FechaApertura", DataType = DataType.DateTime, IsNullable = true},
                        new() {Name = L("SosCuenta.LimiteDescubierto.Caption"), ColumnName = "LimiteDescubierto", DataType = DataType.Decimal, IsNullable = true},
                        new() {Name = L("SosCuenta.PerfilTransaccional.Caption"), ColumnName = "PerfilTransaccional", DataType = DataType.Decimal, IsNullable = true},
                        new() {Name = L("SosCuenta.PerfilDocumental.Caption"), ColumnName = "PerfilDocumental", DataType = DataType.Decimal, IsNullable = true},
                        new() {Name = L("SosCuenta.LastActivity.Caption"), ColumnName = "LastActivity", DataType = DataType.DateTime, IsInternal = true, IsNullable = true},
                        
                        new() {Name = "TenantId", ColumnName = "TenantId", DataType = DataType.Int32, IsInternal = true, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = "CreationTime", ColumnName = "CreationTime", DataType = DataType.DateTime, IsInternal = true, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = DataType.Integer, IsInternal = true, IsNullable = true},
                        new() {Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = DataType.DateTime, IsInternal = true, IsNullable = true},
                        new() {Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = DataType.Integer, IsInternal = true, IsNullable = true},
                        new() {Name = "IsDeleted", ColumnName = "IsDeleted", DataType = DataType.Boolean, IsInternal = true},
                        new() {Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = DataType.Integer, IsInternal = true, IsNullable = true},
                        new() {Name = "DeletionTime", ColumnName = "DeletionTime", DataType = DataType.DateTime, IsInternal = true, IsNullable = true}
                    }
                };
            }
            catch
            {
                // Reached only if the initializer threw, in which case repository was never
                // assigned. Setting it to null gives the out parameter the value C# requires
                // before returning.
                repository = null;
                return false;
            }

            // No columns are appended after the initializer, so a true return always comes with
            // all 18 columns in the order listed.
            return true;
        }

        /// <summary>
        /// Try to initialize the "SosCuentaPerson" repository.
        /// </summary>
        /// <param name="repository">
        /// Repository object.
        /// </param>
        /// <returns>
        /// True if the operation succeeded, false otherwise.
        /// </returns>
        bool TryInitialize_SosCuentaPerson(out Repository repository)
        {
            // Same Try pattern, with a fixed set of 14 columns and no flag.
            try
            {
                // Differs from the other two repositories in three ways: Categories is set to an
                // empty string rather than SosCapture, CanBeImported is not assigned, and no
                // column sets HasOptions, not even TipoRelacionId or TipoFirmanteId. CuentaId and
                // PersonId take key positions 1 and 2, so the key is the pair of account and
                // person. TipoRelacionId is mandatory, while TipoFirmanteId and FechaAltaRelacion
                // are nullable.
                repository = new Repository
                {
                    Name = "SosCuentaPerson",
                    DisplayName = L("SosCuentaPerson.Caption"),
                    Alias = "SosCuentaPerson",
                    Schema = "Sos",
                    TableOrViewName = "CuentaPerson",
                    Categories = "",
                    Columns = new()
                    {
                        new() {Name = "Id", ColumnName = "Id", DataType = DataType.Integer, IsInternal = true, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = "TenantId", ColumnName = "TenantId", DataType = DataType.Int32, IsInternal = true, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = L("SosCuentaPerson.CuentaId.Caption"), ColumnName = "CuentaId", DataType = DataType.Integer, KeyPosition = 1, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = L("SosCuentaPerson.PersonId.Caption"), ColumnName = "PersonId", DataType = DataType.Integer, KeyPosition = 2, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = L("SosCuentaPerson.TipoRelacionId.Caption"), ColumnName = "TipoRelacionId", DataType = DataType.Integer, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = L("SosCuentaPerson.TipoFirmanteId.Caption"), ColumnName = "TipoFirmanteId", DataType = DataType.Integer, IsNullable = true},
                        new() {Name = L("SosCuentaPerson.FechaAltaRelacion.Caption"), ColumnName = "FechaAltaRelacion", DataType = DataType.DateTime, IsNullable = true},
                        new() {Name = "CreationTime", ColumnName = "CreationTime", DataType = DataType.DateTime, IsInternal = true, Validation = new ValidationProperties{Mandatory = true}},
                        new() {Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = DataType.Integer, IsInternal = true, IsNullable = true},
                        new() {Name = "LastModificationTime", ColumnName = "LastModificationTime", DataType = DataType.DateTime, IsInternal = true, IsNullable = true},
                        new() {Name = "LastModifierUserId", ColumnName = "LastModifierUserId", DataType = DataType.Integer, IsInternal = true, IsNullable = true},
                        new() {Name = "IsDeleted", ColumnName = "IsDeleted", DataType = DataType.Boolean, IsInternal = true},
                        new() {Name = "DeleterUserId", ColumnName = "DeleterUserId", DataType = DataType.Integer, IsInternal = true, IsNullable = true},
                        new() {Name = "DeletionTime", ColumnName = "DeletionTime", DataType = DataType.DateTime, IsInternal = true, IsNullable = true}
                    }
                };
            }
            catch
            {
                // Reached only if building the initializer threw. repository was never assigned,
                // so the null here is the value the out parameter gets.
                repository = null;
                return false;
            }

            // repository holds all 14 columns in the order listed, starting with the internal Id
            // and TenantId.
            return true;
        }

    }
}
