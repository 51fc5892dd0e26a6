/*
 * Builds two descriptions of the table or view BankingOperacion in schema Sos, each a Repository
 * with a column collection, for the surrounding provider. Init_SosBankingOperacion returns the
 * full row shape, with expansion fields, internal person and account keys and creation columns.
 * Init_SosBankingOperacionCaptureOnly returns an importable shape under the SosCapture category.
 * That shape takes a person identification and account number instead, and adds a company column
 * only when its flag is false. Both share the alias SosBankingOperacion, so they point at the same
 * stored rows under different repository names. Neither method touches shared state, and each call
 * builds fresh objects.
 */
using System;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosRepositoryProvider : RepositoryProvider, Abp.Dependency.ITransientDependency
    {  
        /// <summary>
        /// Builds the full description, named and aliased SosBankingOperacion with an empty
        /// category. The system fields have a Name equal to their ColumnName and are marked
        /// IsInternal. The business columns take their Name from L with a caption key, while
        /// ColumnName keeps the physical column. In this shape, optional business columns are
        /// marked IsNullable and required ones carry a Validation with Mandatory set.
        /// </summary>
        private Repository Init_SosBankingOperacion()
        {
            // TenantId must fall between 1 and int.MaxValue, so a zero or negative tenant fails
            // the range check on the TenantId column below; these locals are used only there.
            var tenantMinValue = 1;
            var tenantMaxValue = int.MaxValue;

            // The collection keeps columns in the order listed. InformationKind adds a tag only to
            // Id, PersonId, CuentaId, EmpresaTransaccionId and SucursalTransaccionId; no other
            // column in this shape carries one.
            var r = new Repository() 
            {
                Name = "SosBankingOperacion", 
                DisplayName = L("SosBankingOperacion.Caption"),               
                Categories = "", 
                Schema = "Sos", 
                TableOrViewName = "BankingOperacion", 
                Alias = "SosBankingOperacion",
                Columns = new RepositoryColumnCollection
                {                   
                    new RepositoryColumn { Name = "Id", ColumnName = "Id", DataType = DataType.Guid, CharacterLength = 128, IsInternal = true, InformationKind="SosOperacionId" },
                    new RepositoryColumn { Name = "EsManual", ColumnName = "EsManual", DataType = DataType.Boolean, IsInternal = true },
                    new RepositoryColumn { Name = "Expansion", ColumnName = "Expansion", DataType = DataType.Int, IsInternal = true },    
                    new RepositoryColumn { Name = "ExpansionFromId", ColumnName = "ExpansionFromId", DataType = DataType.Guid, CharacterLength = 50, IsInternal = true, IsNullable = true },
                    new RepositoryColumn { Name = "ExpansionConfig", ColumnName = "ExpansionConfig", DataType = DataType.String, IsInternal = true, IsNullable = true },
                    
                    //sos common data
                    new RepositoryColumn { Name = L("SosBankingOperacion.OperacionNro.Caption"), ColumnName = "OperacionNro", DataType = DataType.Guid, CharacterLength = 128 },
                    new RepositoryColumn { Name = L("SosBankingOperacion.OperacionTipoId.Caption"), ColumnName = "OperacionTipoId", DataType = DataType.Long, Validation= new ValidationProperties { Mandatory = true }},
                    new RepositoryColumn { Name = L("SosBankingOperacion.FechaOperacion.Caption"), ColumnName = "FechaOperacion", DataType = DataType.DateTime, Validation= new ValidationProperties { Mandatory = true }},
                    new RepositoryColumn { Name = L("SosBankingOperacion.FechaInformacion.Caption"), ColumnName = "FechaInformacion", DataType = DataType.DateTime, Validation= new ValidationProperties { Mandatory = true }},
                    new RepositoryColumn { Name = L("SosBankingOperacion.PersonId.Caption"), ColumnName = "PersonId", DataType = DataType.Long, IsInternal = true, InformationKind="PersonId", Validation= new ValidationProperties { Mandatory = true }},
                    new RepositoryColumn { Name = L("SosBankingOperacion.CuentaId.Caption"), ColumnName = "CuentaId", DataType = DataType.Long, IsInternal = true, IsNullable = true, InformationKind="SosCuentaId" },
                    new RepositoryColumn { Name = L("SosBankingOperacion.ProductoId.Caption"), ColumnName = "ProductoId", DataType = DataType.Long, IsNullable = true },
                    new RepositoryColumn { Name = L("SosBankingOperacion.OficialCuentaUserId.Caption"), ColumnName = "OficialCuentaUserId", DataType = DataType.Long, IsNullable = true },
                    new RepositoryColumn { Name = L("SosBankingOperacion.MonedaOperacionId.Caption"), ColumnName = "MonedaOperacionId", DataType = DataType.Long, Validation= new ValidationProperties { Mandatory = true }},
                    new RepositoryColumn { Name = L("SosBankingOperacion.MontoMonedaOperacion.Caption"), ColumnName = "MontoMonedaOperacion", DataType = DataType.Decimal, Validation= new ValidationProperties { Mandatory = true } },
                    new RepositoryColumn { Name = L("SosBankingOperacion.MontoMonedaLocal.Caption"), ColumnName = "MontoMonedaLocal", DataType = DataType.Decimal, Validation= new ValidationProperties { Mandatory = true } },
                    new RepositoryColumn { Name = L("SosBankingOperacion.Coeficiente.Caption"), ColumnName = "Coeficiente", DataType = DataType.Double },
                    new RepositoryColumn { Name = L("SosBankingOperacion.EmpresaTransaccionId.Caption"), ColumnName = "EmpresaTransaccionId", DataType = DataType.Int, InformationKind="SosEmpresaOperacionId", Validation= new ValidationProperties { Mandatory = true } },
                    new RepositoryColumn { Name = L("SosBankingOperacion.SucursalTransaccionId.Caption"), ColumnName = "SucursalTransaccionId", DataType = DataType.Int, IsNullable = true, InformationKind="SosSucursalOperacionId" },
                    new RepositoryColumn { Name = L("SosBankingOperacion.CodigoSwift.Caption"), ColumnName = "CodigoSwift", DataType = DataType.Guid, CharacterLength = 128, IsNullable = true },
                    new RepositoryColumn { Name = L("SosBankingOperacion.OtroBanco.Caption"), ColumnName = "OtroBanco", DataType = DataType.Guid, CharacterLength = 128, IsNullable = true },
                    new RepositoryColumn { Name = L("SosBankingOperacion.OtroCuenta.Caption"), ColumnName = "OtroCuenta", DataType = DataType.Guid, CharacterLength = 128, IsNullable = true },
                    new RepositoryColumn { Name = L("SosBankingOperacion.OtroIdPersona.Caption"), ColumnName = "OtroIdPersona", DataType = DataType.Guid, CharacterLength = 50, IsNullable = true },
                    new RepositoryColumn { Name = L("SosBankingOperacion.OtroTipoIdPersona.Caption"), ColumnName = "OtroTipoIdPersona", DataType = DataType.Guid, CharacterLength = 30, IsNullable = true },
                    new RepositoryColumn { Name = L("SosBankingOperacion.OtroNombrePersona.Caption"), ColumnName = "OtroNombrePersona", DataType = DataType.Guid, CharacterLength = 128, IsNullable = true },

                    new RepositoryColumn { Name = "BusinessRules0", ColumnName = "BusinessRules0", DataType = DataType.Boolean, IsInternal = true, Validation= new ValidationProperties() },

                    new RepositoryColumn { Name = "TenantId", ColumnName = "TenantId", DataType = DataType.Int, IsInternal = true, Validation= new ValidationProperties { Mandatory = true, MinValue = tenantMinValue, MaxValue = tenantMaxValue } },
                    new RepositoryColumn { Name = "CreationTime", ColumnName = "CreationTime", DataType = DataType.DateTime, IsInternal = true, Validation= new ValidationProperties { Mandatory = true } },
                    new RepositoryColumn { Name = "CreatorUserId", ColumnName = "CreatorUserId", DataType = DataType.Long, IsInternal = true },
                }
            };

            // The returned repository holds 29 columns: five internal key and expansion fields,
            // twenty business fields, then BusinessRules0, TenantId, CreationTime and
            // CreatorUserId. BusinessRules0 gets an empty ValidationProperties, so nothing about
            // it is required here.
            return r;
        }

        /// <summary>
        /// Builds the capture and import variant of the same table, with the same Schema,
        /// TableOrViewName and Alias as the full repository. It differs in its Name, the SosCapture
        /// category and CanBeImported being set. Instead of the internal PersonId and CuentaId
        /// keys, it asks for PersonIdentification with its type, plus CuentaNumero, CuentaTipoId
        /// and CuentaEmpresaId. The spbe flag only decides whether PersonEmpresaId is included;
        /// every other column is the same for both values.
        /// </summary>
        private Repository Init_SosBankingOperacionCaptureOnly(bool spbe)
        {
            // Same tenant range as the full repository: TenantId must be between 1 and
            // int.MaxValue.
            var tenantMinValue = 1;
            var tenantMaxValue = int.MaxValue;

            // The first nine columns are fixed. Unlike the full shape, Id here has length 50, and
            // EsManual and Expansion are Mandatory. No column in this variant sets IsNullable, so
            // optional fields are marked only by a Validation without Mandatory, or by no
            // Validation at all.
            var rc = new RepositoryColumnCollection
                {
                    new RepositoryColumn {Name = "Id", ColumnName = "Id", DataType = DataType.Guid, CharacterLength = 50, IsInternal = true, Validation= new ValidationProperties() },
                    new RepositoryColumn {Name = "EsManual", ColumnName = "EsManual", DataType = DataType.Boolean, IsInternal = true, Validation= new ValidationProperties { Mandatory = true } },
                    new RepositoryColumn {Name = "Expansion", ColumnName = "Expansion", DataType = DataType.Int, IsInternal = true, Validation= new ValidationProperties { Mandatory = true } },

                    //sos common data
                    new RepositoryColumn {Name = L("SosBankingOperacion.OperacionNro.Caption"), ColumnName = "OperacionNro", DataType = DataType.Guid, CharacterLength = 128, Validation= new ValidationProperties { Mandatory = true }},
                    new RepositoryColumn {Name = L("SosBankingOperacion.OperacionTipoId.Caption"), ColumnName = "OperacionTipoId", DataType = DataType.Long, HasOptions = true, Validation= new ValidationProperties { Mandatory = true } },
                    new RepositoryColumn {Name = L("SosBankingOperacion.FechaOperacion.Caption"), ColumnName = "FechaOperacion", DataType = DataType.DateTime, Validation= new ValidationProperties { Mandatory = true } },
                    new RepositoryColumn {Name = L("SosBankingOperacion.FechaInformacion.Caption"), ColumnName = "FechaInformacion", DataType = DataType.DateTime, Validation= new ValidationProperties { Mandatory = true } },

                    new RepositoryColumn {Name = L("SosBankingOperacionCaptureOnly.PersonIdentification"), ColumnName = "PersonIdentification", DataType = DataType.Guid, CharacterLength = 128, Validation= new ValidationProperties { Mandatory = true }},
                    new RepositoryColumn {Name = L("SosBankingOperacionCaptureOnly.PersonIdentificationTypeId"), ColumnName = "PersonIdentificationTypeId", DataType = DataType.Long, HasOptions = true, Validation= new ValidationProperties { Mandatory = true }},
                };

            //if is not spbe, setup company
            if (spbe == false)
            {
                // Added right after PersonIdentificationTypeId, so with spbe false it sits before
                // CuentaNumero and every later column shifts one place. With spbe true the
                // collection skips it.
                rc.Add(new RepositoryColumn { Name = L("SosBankingOperacionCaptureOnly.PersonEmpresaId"), ColumnName = "PersonEmpresaId", DataType = DataType.Int, HasOptions = true, Validation = new ValidationProperties { Mandatory = true } });
            }
            // From here on, columns are appended in the same order for both values of spbe. The
            // three account fields carry an empty ValidationProperties, so none of them is
            // Mandatory in this shape.
            rc.Add(new RepositoryColumn {Name = L("SosBankingOperacionCaptureOnly.CuentaNumero"), ColumnName = "CuentaNumero", DataType = DataType.Guid, CharacterLength = 30, Validation = new ValidationProperties() });
            rc.Add(new RepositoryColumn {Name = L("SosBankingOperacionCaptureOnly.CuentaTipoId"), ColumnName = "CuentaTipoId", DataType = DataType.Long, HasOptions = true, Validation= new ValidationProperties() });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacionCaptureOnly.CuentaEmpresaId"), ColumnName = "CuentaEmpresaId", DataType = DataType.Int, HasOptions = true, Validation = new ValidationProperties() });
            // ProductoId and OficialCuentaUserId are the only columns in this variant with no
            // Validation object at all; both set HasOptions.
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.ProductoId.Caption"), ColumnName = "ProductoId", DataType = DataType.Long, HasOptions = true });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.OficialCuentaUserId.Caption"), ColumnName = "OficialCuentaUserId", DataType = DataType.Long, HasOptions = true });
            // Currency, both amounts and EmpresaTransaccionId are Mandatory here, as in the full
            // shape, while Coeficiente and SucursalTransaccionId stay optional.
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.MonedaOperacionId.Caption"), ColumnName = "MonedaOperacionId", DataType = DataType.Long, HasOptions = true, Validation = new ValidationProperties { Mandatory = true } });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.MontoMonedaOperacion.Caption"), ColumnName = "MontoMonedaOperacion", DataType = DataType.Decimal, Validation = new ValidationProperties { Mandatory = true } });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.MontoMonedaLocal.Caption"), ColumnName = "MontoMonedaLocal", DataType = DataType.Decimal, Validation = new ValidationProperties { Mandatory = true } });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.Coeficiente.Caption"), ColumnName = "Coeficiente", DataType = DataType.Double, Validation = new ValidationProperties() });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.EmpresaTransaccionId.Caption"), ColumnName = "EmpresaTransaccionId", DataType = DataType.Int, HasOptions = true, Validation = new ValidationProperties { Mandatory = true } });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.SucursalTransaccionId.Caption"), ColumnName = "SucursalTransaccionId", DataType = DataType.Int, HasOptions = true, Validation = new ValidationProperties() });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.CodigoSwift.Caption"), ColumnName = "CodigoSwift", DataType = DataType.Guid, CharacterLength = 128, Validation = new ValidationProperties() });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.OtroBanco.Caption"), ColumnName = "OtroBanco", DataType = DataType.Guid, CharacterLength = 128, Validation = new ValidationProperties() });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.OtroCuenta.Caption"), ColumnName = "OtroCuenta", DataType = DataType.Guid, CharacterLength = 128, Validation = new ValidationProperties() });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.OtroIdPersona.Caption"), ColumnName = "OtroIdPersona", DataType = DataType.Guid, CharacterLength = 50, Validation = new ValidationProperties() });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.OtroTipoIdPersona.Caption"), ColumnName = "OtroTipoIdPersona", DataType = DataType.Guid, CharacterLength = 30, Validation = new ValidationProperties() });
            rc.Add(new RepositoryColumn { Name = L("SosBankingOperacion.OtroNombrePersona.Caption"), ColumnName = "OtroNombrePersona", DataType = DataType.Guid, CharacterLength = 128, Validation = new ValidationProperties() });

            // BusinessRules0 is Mandatory in this variant, whereas the full repository gives it an
            // empty ValidationProperties. TenantId closes the list, and no CreationTime or
            // CreatorUserId columns are included.
            rc.Add(new RepositoryColumn { Name = "BusinessRules0", ColumnName = "BusinessRules0", DataType = DataType.Boolean, IsInternal = true, Validation= new ValidationProperties { Mandatory = true } });
            rc.Add(new RepositoryColumn {Name = "TenantId", ColumnName = "TenantId", DataType = DataType.Int, IsInternal = true, Validation= new ValidationProperties { Mandatory = true, MinValue = tenantMinValue, MaxValue = tenantMaxValue } });

            // Columns takes the collection built above. Alias matches the full repository, so both
            // describe rows of BankingOperacion under the alias SosBankingOperacion.
            var r = new Repository() 
            {
                Name = "SosBankingOperacionCaptureOnly", DisplayName = L("SosRepositoryProvider.SosBankingOperacionCaptureOnly"),               
                Categories="SosCapture", CanBeImported = true, Schema = "Sos", TableOrViewName = "BankingOperacion", Alias = "SosBankingOperacion", 
                Columns = rc
            };

            // With spbe true the result has 28 columns, and with spbe false it has 29, the extra
            // one being PersonEmpresaId.
            return r;
        }    
    }

}
