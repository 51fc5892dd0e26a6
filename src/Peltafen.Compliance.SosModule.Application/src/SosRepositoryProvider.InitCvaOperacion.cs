/*
 * Builds the column metadata for the Sos.CvaOperacion table and adds it, along with the
 * repositories of the other business lines, to a list kept on the provider instance.
 * Init_SosCvaOperacion describes the stored table, including its internal, expansion and audit
 * columns. Init_SosCvaOperacionCaptureOnly describes an importable input shape over the same table
 * and alias. That input shape carries person and account identification fields where the stored
 * form has PersonId and CuentaId. Initialize fills _repositories once, gates each group on tenant
 * features, and passes its sharePeopleBetweenEmpresas flag down to the capture-only builders.
 */
using System;
using System.Collections.Generic;
using Abp.Dependency;
using Peltafen.Compliance.Localization;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosRepositoryProvider : RepositoryProvider, ITransientDependency
    {
        /// <summary>
        /// Returns a new Repository on every call, and nothing is cached here, so only Initialize
        /// keeps one list per provider. Each column pairs a Name with a ColumnName, and ColumnName
        /// is the name used against the table. Internal bookkeeping columns use literal names,
        /// while visible ones take their Name from L with a caption key. Code that needs a key that
        /// does not change with captions therefore reads ColumnName.
        /// </summary>
        private Repository Init_SosCvaOperacion()
        {
            // Lower bound for the TenantId range check below, so a tenant id of 0 or any negative
            // value falls outside it.
            decimal decimalMin = 1m;  // tenant
            // The upper bound is int.MaxValue widened to decimal, 2,147,483,647, because MinValue
            // and MaxValue are assigned decimals while TenantId is an Integer column. The range
            // therefore admits every positive int.
            decimal decimalMax = int.MaxValue;
            // Categories stays empty here, unlike the capture-only definition, which is grouped
            // under SosCapture. Schema and TableOrViewName together point at Sos.CvaOperacion.
            Repository repository = new Repository()
            {
                Name = "SosCvaOperacion",
                DisplayName = L("SosCvaOperacion.Caption"),
                Categories = "",
                Schema = "Sos",
                TableOrViewName = "CvaOperacion",
                Alias = "SosCvaOperacion"
            };
            // columns
            RepositoryColumnCollection columns = new RepositoryColumnCollection();
            // Id is a string of up to 128 characters rather than a numeric key. InformationKind
            // tags it as SosOperacionId, and the capture-only list sets no InformationKind on any
            // column.
            columns.Add(new RepositoryColumn()
            {
                Name = "Id",
                ColumnName = "Id",
                DataType = DataType.String,
                CharacterLength = 128,
                IsInternal = true,
                InformationKind = "SosOperacionId"
            });
            // EsManual and Expansion carry no Validation here, whereas the capture-only definition
            // marks both Mandatory.
            columns.Add(new RepositoryColumn()
            {
                Name = "EsManual",
                ColumnName = "EsManual",
                DataType = DataType.Boolean,
                IsInternal = true,
            });
            columns.Add(new RepositoryColumn()
            {
                Name = "Expansion",
                ColumnName = "Expansion",
                DataType = DataType.Integer,
                IsInternal = true,
            });
            // ExpansionFromId and ExpansionConfig are nullable, and the capture-only column list
            // does not declare either of them.
            columns.Add(new RepositoryColumn()
            {
                Name = "ExpansionFromId",
                ColumnName = "ExpansionFromId",
                DataType = DataType.String,
                CharacterLength = 50,
                IsInternal = true,
                IsNullable = true,
            });
            columns.Add(new RepositoryColumn()
            {
                Name = "ExpansionConfig",
                ColumnName = "ExpansionConfig",
                DataType = DataType.Long,
                IsInternal = true,
                IsNullable = true,
            });
            // OperacionNro has no Mandatory flag in this definition, although the capture form
            // requires it.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.OperacionNro.Caption"),
                ColumnName = "OperacionNro",
                DataType = DataType.String,
                CharacterLength = 128,

            });
            // None of the Id-typed columns here set HasOptions, so this definition declares no
            // option list for them, unlike the capture form.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.OperacionTipoId.Caption"),
                ColumnName = "OperacionTipoId",
                DataType = DataType.Id,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            // Both dates are Mandatory in the stored and the capture definitions alike.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.FechaOperacion.Caption"),
                ColumnName = "FechaOperacion",
                DataType = DataType.DateTime,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.FechaInformacion.Caption"),
                ColumnName = "FechaInformacion",
                DataType = DataType.DateTime,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            // PersonId is internal, tagged with the PersonId kind and mandatory. The capture form
            // replaces it with PersonIdentification and PersonIdentificationTypeId, plus
            // PersonEmpresaId depending on its flag.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.PersonId.Caption"),
                ColumnName = "PersonId",
                DataType = DataType.Id,
                IsInternal = true,
                InformationKind = "PersonId",
              
                Validation = new ValidationProperties()
                {
                    Mandatory = true
                }
            });
            // CuentaId is nullable, so a stored row may have no account. In the capture form,
            // CuentaNumero, CuentaTipoId and CuentaEmpresaId likewise carry no Mandatory flag.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.CuentaId.Caption"),
                ColumnName = "CuentaId",
                DataType = DataType.Id,
                IsInternal = true,
                IsNullable = true,
                InformationKind = "SosCuentaId",
            });
            // Optional references: IsNullable allows null, and there is no Validation block at
            // all.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.ProductoId.Caption"),
                ColumnName = "ProductoId",
                DataType = DataType.Id,
                IsNullable = true,
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.OrigenFondosId.Caption"),
                ColumnName = "OrigenFondosId",
                DataType = DataType.Id,
                IsNullable = true,
            });
            // ModalidadPagoId and MonedaOperacionId are required, while CanalOperacionId, declared
            // between them, is nullable.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.ModalidadPagoId.Caption"),
                ColumnName = "ModalidadPagoId",
                DataType = DataType.Id,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });

            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.CanalOperacionId.Caption"),
                ColumnName = "CanalOperacionId",
                DataType = DataType.Id,
                IsNullable = true,
            });

            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.MonedaOperacionId.Caption"),
                ColumnName = "MonedaOperacionId",
                DataType = DataType.Id,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            // Both amounts are Money and mandatory. They are declared separately, with Coeficiente
            // after them, and nothing in this method derives one amount from the other.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.MontoMonedaOperacion.Caption"),
                ColumnName = "MontoMonedaOperacion",
                DataType = DataType.Money,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.MontoMonedaLocal.Caption"),
                ColumnName = "MontoMonedaLocal",
                DataType = DataType.Money,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            // Coeficiente is a plain Decimal with neither Validation nor an IsNullable flag.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.Coeficiente.Caption"),
                ColumnName = "Coeficiente",
                DataType = DataType.Decimal,
            });
            // EmpresaTransaccionId and SucursalTransaccionId are Integer rather than Id columns,
            // tagged SosEmpresaOperacionId and SosSucursalOperacionId. Only the first of the two
            // is required.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.EmpresaTransaccionId.Caption"),
                ColumnName = "EmpresaTransaccionId",
                DataType = DataType.Integer,
                InformationKind = "SosEmpresaOperacionId",
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.SucursalTransaccionId.Caption"),
                ColumnName = "SucursalTransaccionId",
                DataType = DataType.Integer,
                IsNullable = true,
                InformationKind = "SosSucursalOperacionId",
            });
            // The concession and vehicle fields from here on are all nullable in this definition.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.IdentificacionConcesionarioId.Caption"),
                ColumnName = "IdentificacionConcesionarioId",
                DataType = DataType.Id,
                IsNullable = true,
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.ProvinciaConcesionarioId.Caption"),
                ColumnName = "ProvinciaConcesionarioId",
                DataType = DataType.Id,
                IsNullable = true,
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.VehiculoTipoId.Caption"),
                ColumnName = "VehiculoTipoId",
                DataType = DataType.Id,
                IsNullable = true,
            });
            // VehiculoModelo, VehiculoVersion and Comentarios declare no CharacterLength here,
            // while the capture form caps them at 30, 30 and 500 characters.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.VehiculoModelo.Caption"),
                ColumnName = "VehiculoModelo",
                DataType = DataType.String,
                IsNullable = true,
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.VehiculoVersion.Caption"),
                ColumnName = "VehiculoVersion",
                DataType = DataType.String,
                IsNullable = true,
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.Comentarios.Caption"),
                ColumnName = "Comentarios",
                DataType = DataType.String,
                IsNullable = true,
            });
            // BusinessRules0 gets an empty ValidationProperties, so it has a validation object
            // with no rule set; the capture form makes it Mandatory.
            columns.Add(new RepositoryColumn()
            {
                Name = "BusinessRules0",
                ColumnName = "BusinessRules0",
                DataType = DataType.Boolean,
                IsInternal = true,
                Validation = new ValidationProperties() { }
            });
            // TenantId must be present and lie within 1 to 2,147,483,647. For example, 0 fails the
            // MinValue of 1, while 42 passes.
            columns.Add(new RepositoryColumn()
            {
                Name = "TenantId",
                ColumnName = "TenantId",
                DataType = DataType.Integer,
                IsInternal = true,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                    MinValue = decimalMin,
                    MaxValue = decimalMax,
                }
            });
            // CreationTime and CreatorUserId appear only in this stored definition. CreatorUserId
            // has no validation and no nullability flag.
            columns.Add(new RepositoryColumn()
            {
                Name = "CreationTime",
                ColumnName = "CreationTime",
                DataType = DataType.DateTime,
                IsInternal = true,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = "CreatorUserId",
                ColumnName = "CreatorUserId",
                DataType = DataType.Id,
                IsInternal = true,
            });

            // The collection is built after the Repository object, so it is attached here instead
            // of inside the object initializer, as the capture method does.
            repository.Columns = columns;

            return repository;
        }
        /// <summary>
        /// Builds the importable input shape over the same Sos.CvaOperacion table. spbe decides
        /// whether PersonEmpresaId is part of it: Initialize passes sharePeopleBetweenEmpresas, so
        /// true drops that column and false adds it as mandatory. Lookup columns set HasOptions,
        /// and references are given by identification or number instead of internal ids. No
        /// CreationTime, CreatorUserId, ExpansionFromId or ExpansionConfig columns are declared.
        /// </summary>
        private Repository Init_SosCvaOperacionCaptureOnly(bool spbe)
        {
            // Same TenantId bounds as the stored definition, redeclared locally for this method.
            decimal decimalMin = 1m;  // tenant
            decimal decimalMax = int.MaxValue;

            RepositoryColumnCollection columns = new RepositoryColumnCollection();
            // Id is limited to 50 characters here, against 128 in the stored definition, and its
            // empty ValidationProperties leaves it without a Mandatory flag.
            columns.Add(new RepositoryColumn()
            {
                Name = "Id",
                ColumnName = "Id",
                DataType = DataType.String,
                CharacterLength = 50,
                IsInternal =true,
                Validation = new ValidationProperties()
                {
                }
            });
            // EsManual and Expansion are Mandatory in this form even though both are internal.
            columns.Add(new RepositoryColumn()
            {
                Name = "EsManual",
                ColumnName = "EsManual",
                DataType = DataType.Boolean,
                IsInternal = true,
                Validation = new ValidationProperties()
                {                    
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = "Expansion",
                ColumnName = "Expansion",
                DataType = DataType.Integer,
                IsInternal = true,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            // OperacionNro is required on input, with the same 128-character length as the stored
            // definition.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.OperacionNro.Caption"),
                ColumnName = "OperacionNro",
                DataType = DataType.String,
                CharacterLength = 128,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            // HasOptions marks the column as chosen from a list; this method does not supply the
            // options themselves.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.OperacionTipoId.Caption"),
                ColumnName = "OperacionTipoId",
                DataType = DataType.Id,
                HasOptions = true,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.FechaOperacion.Caption"),
                ColumnName = "FechaOperacion",
                DataType = DataType.DateTime,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.FechaInformacion.Caption"),
                ColumnName = "FechaInformacion",
                DataType = DataType.DateTime,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });

            // The person is given as free-text identification of up to 128 characters plus a
            // mandatory identification type, not as the internal PersonId of the stored
            // definition.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacionCaptureOnly.PersonIdentification"),
                ColumnName = "PersonIdentification",
                DataType = DataType.String,
                CharacterLength = 128,
                Validation = new ValidationProperties()
                {
                    Mandatory = true
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacionCaptureOnly.PersonIdentificationTypeId"),
                ColumnName = "PersonIdentificationTypeId",
                DataType = DataType.Id,
                HasOptions = true,
                Validation = new ValidationProperties()
                {
                    Mandatory = true
                }
            });
            // With spbe true, the person columns stop at PersonIdentification and
            // PersonIdentificationTypeId. With spbe false, a required Integer PersonEmpresaId
            // follows them. Counting every Add in this method, false yields 31 columns and true
            // yields 30.
            if (!spbe)
            {
                columns.Add(new RepositoryColumn()
                {
                    Name = L("SosCvaOperacionCaptureOnly.PersonEmpresaId"),
                    ColumnName = "PersonEmpresaId",
                    DataType = DataType.Integer,
                    HasOptions = true,
                    Validation = new ValidationProperties()
                    {
                        Mandatory = true
                    }
                });
            }

            // No account column is Mandatory, so an operation can be captured without an account;
            // CuentaNumero is capped at 30 characters.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacionCaptureOnly.CuentaNumero"),
                ColumnName = "CuentaNumero",
                DataType = DataType.String,
                CharacterLength = 30,
                Validation = new ValidationProperties() { }
            });
            // ValidationProperties is created by its parameterless constructor with no
            // initializer, which sets nothing beyond what the empty braces elsewhere set.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacionCaptureOnly.CuentaTipoId"),
                ColumnName = "CuentaTipoId",
                DataType = DataType.Id,
                HasOptions = true,
                Validation = new ValidationProperties()
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacionCaptureOnly.CuentaEmpresaId"),
                ColumnName = "CuentaEmpresaId",
                DataType = DataType.Integer,
                HasOptions = true,
                Validation = new ValidationProperties()
            });
            // ProductoId and OrigenFondosId have no Validation object at all here, rather than an
            // empty one.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.ProductoId.Caption"),
                ColumnName = "ProductoId",
                DataType = DataType.Id,
                HasOptions = true,
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.OrigenFondosId.Caption"),
                ColumnName = "OrigenFondosId",
                DataType = DataType.Id,
                HasOptions = true,
            });
            // ModalidadPagoId keeps its Mandatory flag in this form and also offers options.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.ModalidadPagoId.Caption"),
                ColumnName = "ModalidadPagoId",
                DataType = DataType.Id,
                HasOptions = true,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.CanalOperacionId.Caption"),
                ColumnName = "CanalOperacionId",
                DataType = DataType.Id,
                HasOptions = true,
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.MonedaOperacionId.Caption"),
                ColumnName = "MonedaOperacionId",
                DataType = DataType.Id,
                HasOptions = true,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.MontoMonedaOperacion.Caption"),
                ColumnName = "MontoMonedaOperacion",
                DataType = DataType.Money,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.MontoMonedaLocal.Caption"),
                ColumnName = "MontoMonedaLocal",
                DataType = DataType.Money,
                Validation = new ValidationProperties() 
                {
                    Mandatory = true,
                }

            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.Coeficiente.Caption"),
                ColumnName = "Coeficiente",
                DataType = DataType.Decimal,
                Validation = new ValidationProperties() { }

            });
            // EmpresaTransaccionId stays mandatory and picks from options, while
            // SucursalTransaccionId offers options but has an empty validation.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.EmpresaTransaccionId.Caption"),
                ColumnName = "EmpresaTransaccionId",
                DataType = DataType.Integer,
                HasOptions = true,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.SucursalTransaccionId.Caption"),
                ColumnName = "SucursalTransaccionId",
                DataType = DataType.Integer,
                HasOptions = true,
                Validation = new ValidationProperties() 
                {
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.IdentificacionConcesionarioId.Caption"),
                ColumnName = "IdentificacionConcesionarioId",
                DataType = DataType.Id,
                HasOptions = true,
                Validation = new ValidationProperties() 
                {
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.ProvinciaConcesionarioId.Caption"),
                ColumnName = "ProvinciaConcesionarioId",
                DataType = DataType.Id,
                HasOptions = true,
                Validation = new ValidationProperties() 
                {
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.VehiculoTipoId.Caption"),
                ColumnName = "VehiculoTipoId",
                DataType = DataType.Id,
                HasOptions = true,
                Validation = new ValidationProperties() 
                {
                }
            });
            // The length caps of 30, 30 and 500 characters on these three string columns exist
            // only in this input form.
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.VehiculoModelo.Caption"),
                ColumnName = "VehiculoModelo",
                DataType = DataType.String,
                CharacterLength = 30,
                Validation = new ValidationProperties() 
                {
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.VehiculoVersion.Caption"),
                ColumnName = "VehiculoVersion",
                DataType = DataType.String,
                CharacterLength = 30,
                Validation = new ValidationProperties() 
                {
                }
            });
            columns.Add(new RepositoryColumn()
            {
                Name = L("SosCvaOperacion.Comentarios.Caption"),
                ColumnName = "Comentarios",
                DataType = DataType.String,
                CharacterLength = 500,
                Validation = new ValidationProperties() 
                {
                }
            });
            // BusinessRules0 is Mandatory here, unlike in the stored definition, where its
            // validation is empty.
            columns.Add(new RepositoryColumn()
            {
                Name = "BusinessRules0",
                ColumnName = "BusinessRules0",
                DataType = DataType.Boolean,
                IsInternal = true,
                Validation = new ValidationProperties()
                {
                    Mandatory = true
                }
            });
            // TenantId is the only column in this form with a numeric range.
            columns.Add(new RepositoryColumn()
            {
                Name = "TenantId",
                ColumnName = "TenantId",
                DataType = DataType.Integer,
                IsInternal = true,
                Validation = new ValidationProperties()
                {
                    Mandatory = true,
                    MinValue = decimalMin,
                    MaxValue = decimalMax,
                }
            });
            

            // Alias and table match the stored definition while Name differs, so Name tells the
            // two repositories apart. CanBeImported is set only on this one, and Categories groups
            // it under SosCapture.
            return new Repository()
            {
                Name = "SosCvaOperacionCaptureOnly",
                DisplayName = L("SosRepositoryProvider.SosCvaOperacionCaptureOnly"),
                Categories = "SosCapture",
                CanBeImported = true,
                Schema = "Sos",
                TableOrViewName = "CvaOperacion",
                Alias = "SosCvaOperacion",
                Columns = columns
            };
        }
        /// <summary>
        /// Fills _repositories at most once per provider instance. After the first call the list is
        /// non-null and the whole block is skipped, so later calls with another tenantId or flag
        /// value keep the first result. The class is an ABP ITransientDependency, so each
        /// resolution gets a new instance, and the cached list lasts only as long as that instance.
        /// </summary>
        private void Initialize(int tenantId, bool sharePeopleBetweenEmpresas)
        {
            if (_repositories == null)
            {
                // The list is created before the feature check, so a tenant without the Sos
                // feature ends with an empty list rather than null and is not checked again on
                // later calls. The 32 is only an initial capacity.
                _repositories = new List<Repository>(32);
                // The Sos feature gates everything below; the business-line features are read only
                // after it passes.
                if (!FeatureChecker.IsEnabled(tenantId, "Sos"))
                    return;
                // Each flag is read once for the same tenantId. The flags are independent, so a
                // tenant may enable any combination and gets every matching group, in the order
                // that follows.
                bool banking = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Banking");
                bool concesionarios = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Concesionarios");
                bool alyc = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Alyc");
                bool psp = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Psp");
                bool sgr = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Sgr");
                bool cva = FeatureChecker.IsEnabled(tenantId, "Sos.Businesses.Cva");
                Repository repository;
                // These two entries are added for every Sos-enabled tenant regardless of business
                // flags. The CuentaPerson capture builder also receives
                // sharePeopleBetweenEmpresas.
                _repositories.Add(Init_SosMoneda());
                _repositories.Add(Init_SosCuentaPersonCaptureOnlyRepository(sharePeopleBetweenEmpresas));

                // Each TryInitialize_ call reports through its return value whether it produced a
                // repository. The same local is reused as the out target each time and is added
                // only when the call returns true.
                if (TryInitialize_SosAcumulator(out repository))
                    _repositories.Add(repository);

                if (TryInitialize_SosCuenta(out repository))
                    _repositories.Add(repository);

                if (TryInitialize_SosCuentaPerson(out repository))
                    _repositories.Add(repository);

                // Banking, Sgr and Cva add both their stored and capture-only repositories
                // unconditionally once their flag is set. Concesionarios and Psp go through
                // TryInitialize_ for both, and Alyc mixes the two styles.
                if (banking)
                {
                    _repositories.Add(Init_SosBankingOperacion());
                    _repositories.Add(Init_SosBankingOperacionCaptureOnly(sharePeopleBetweenEmpresas));
                }
                if (concesionarios)
                {
                    if (TryInitialize_SosConcesionariosOperacion(out repository))
                        _repositories.Add(repository);
                    if (TryInitialize_SosConcesionariosOperacionCaptureOnly(sharePeopleBetweenEmpresas, out repository))
                        _repositories.Add(repository);
                }
                if (alyc)
                {
                    if (TryInitialize_SosAlycBoleto(out repository))
                        _repositories.Add(repository);
                    if (TryInitialize_SosAlycOperacion(out repository))
                        _repositories.Add(repository);
                    _repositories.Add(Init_SosAlycBoletoCaptureOnly());
                    _repositories.Add(Init_SosAlycOperacionCaptureOnly(sharePeopleBetweenEmpresas));
                }
                if (psp)
                {
                    if (TryInitialize_SosPspOperacion(out repository))
                        _repositories.Add(repository);
                    if (TryInitialize_SosPspOperacionCaptureOnly(sharePeopleBetweenEmpresas, out repository))
                        _repositories.Add(repository);
                }
                if (sgr)
                {
                    _repositories.Add(Init_SosSgrOperacion());
                    _repositories.Add(Init_SosSgrOperacionCaptureOnly(sharePeopleBetweenEmpresas));
                }
                // The stored Cva definition goes in before the capture-only one, which shares its
                // table and alias. Example: a tenant with Sos and Cva and no other business line
                // gets the Init_SosMoneda result, the CuentaPerson capture repository, up to three
                // TryInitialize_ results, then these two. That makes four to seven entries, and
                // with sharePeopleBetweenEmpresas false the last entry has 31 columns.
                if (cva)
                {
                    _repositories.Add(Init_SosCvaOperacion());
                    _repositories.Add(Init_SosCvaOperacionCaptureOnly(sharePeopleBetweenEmpresas));
                }

            }
        }
    }
}
