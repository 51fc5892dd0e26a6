/*
 * Builds four Repository definitions for tables in the Sos schema. Each definition is a flat list
 * of RepositoryColumn entries giving a display name, database column, data type, length, flags and
 * validation rules. Each method returns a new object assembled from literals and L(...) captions,
 * so the methods do not depend on one another. The two capture-only variants carry Categories
 * "SosCapture" and CanBeImported. They identify rows by identification text and account number
 * instead of internal ids, and they take a spbe flag that drops the PersonEmpresaId column when
 * true.
 */
using System;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.SosModule
{
	public partial class SosRepositoryProvider : RepositoryProvider, Abp.Dependency.ITransientDependency
	{
		/// <summary>
		/// Describes the capture form of the CuentaPerson table: an account given by NumeroCuenta,
		/// TipoCuentaId and EmpresaId, linked to a person given by Identification and
		/// IdentificationTypeId, plus relation fields. With spbe false the list has 12 columns in
		/// the order written. With spbe true PersonEmpresaId is left out and 11 remain, so every
		/// column after it moves up one place.
		/// </summary>
		private Repository Init_SosCuentaPersonCaptureOnlyRepository(bool spbe)
		{
			// These bounds feed only the TenantId validation. With MinValue 1, a TenantId of 0
			// lies outside the declared range; no other column in this definition sets a numeric
			// range.
			int minValue = 1;
			int maxValue = int.MaxValue; // 2147483647;
			// Name and Alias differ here: the alias drops the CaptureOnly suffix that Name keeps.
			return new Repository
			{
				Name					= "SosCuentaPersonCaptureOnly",
				DisplayName				= L("SosRepositoryProvider.SosCuentaPersonCaptureOnly"),
				Categories				= "SosCapture",
				CanBeImported			= true,
				Schema					= "Sos",
				TableOrViewName			= "CuentaPerson",
				Alias					= "SosCuentaPerson",
				Columns = [
					new RepositoryColumn
					{
						// Id and TenantId are internal and carry no KeyPosition. The key declared
						// for this definition is NumeroCuenta, TipoCuentaId and EmpresaId at
						// positions 1, 2 and 3. An empty Validation object, as on Id, sets no
						// Mandatory flag and no range.
						Name				= "Id",
						ColumnName			= "Id",
						DataType			= DataType.Integer,
						IsInternal			= true,
						Validation			= new()
					},
					new RepositoryColumn
					{
						Name				= "TenantId",
						ColumnName			= "TenantId",
						DataType			= DataType.Byte,
						IsInternal			= true,
						Validation			= new()
						{
							Mandatory		= true,
							MinValue		= minValue,
							MaxValue		= maxValue
						}
					},
					new RepositoryColumn
					{
						Name				= L("SosCuentaPersonCaptureOnly.CuentaNumero"),
						ColumnName			= "NumeroCuenta",
						DataType			= DataType.String,
						CharacterLength		= 30,
						KeyPosition			= 1,
						Validation			= new()
						{
							Mandatory		= true
						}
					},
					new RepositoryColumn
					{
						Name				= L("SosCuentaPersonCaptureOnly.CuentaTipoId"),
						ColumnName			= "TipoCuentaId",
						DataType			= DataType.Integer,
						KeyPosition			= 2,
						HasOptions			= true,
						Validation			= new()
						{
							Mandatory		= true
						}
					},
					new RepositoryColumn
					{
						Name				= L("SosCuentaPersonCaptureOnly.CuentaEmpresaId"),
						ColumnName			= "EmpresaId",
						DataType			= DataType.Byte,
						KeyPosition			= 3,
						HasOptions			= true,
						Validation			= new()
						{
							Mandatory		= true
						}
					},
					new RepositoryColumn
					{
						Name				= L("SosCuentaPersonCaptureOnly.PersonIdentification"),
						ColumnName			= "Identification",
						DataType			= DataType.String,
						CharacterLength		= 128,
						Validation			= new()
						{
							Mandatory		= true
						}
					},
					new RepositoryColumn
					{
						Name				= L("SosCuentaPersonCaptureOnly.PersonIdentificationTypeId"),
						ColumnName			= "IdentificationTypeId",
						DataType			= DataType.Integer,
						HasOptions			= true,
						Validation = new()
						{
							Mandatory		= true
						}
					},
					.. (spbe) ? Array.Empty<RepositoryColumn>() : new RepositoryColumn[] { new RepositoryColumn
					{
						// The collection-expression spread adds this column only when spbe is
						// false. The conditional yields either an empty array or a one-element
						// array, and `..` splices its contents in place. The column therefore
						// keeps its slot between IdentificationTypeId and TipoRelacionId, and the
						// order of the remaining columns does not change.
						Name				= L("SosCuentaPersonCaptureOnly.PersonEmpresaId"),
						ColumnName			= "PersonEmpresaId",
						DataType			= DataType.Byte,
						HasOptions			= true,
						Validation			= new()
						{
							Mandatory		= true
						}
					} },
					new RepositoryColumn
					{
						Name				= L("SosCuentaPerson.TipoRelacionId.Caption"),
						ColumnName			= "TipoRelacionId",
						DataType			= DataType.Integer,
						HasOptions			= true,
						Validation			= new()
						{
							Mandatory		= true
						}
					},
					new RepositoryColumn
					{
						Name				= L("SosCuentaPerson.TipoFirmanteId.Caption"),
						ColumnName			= "TipoFirmanteId",
						DataType			= DataType.Integer,
						IsNullable			= true,
						HasOptions			= true,
						Validation			= new()
						{
						}
					},
					new RepositoryColumn
					{
						Name				= L("SosCuentaPerson.FechaAltaRelacion.Caption"),
						ColumnName			= "FechaAltaRelacion",
						DataType			= DataType.Date,
						IsNullable			= true,
					},
					new RepositoryColumn
					{
						Name =				"IsDeleted",
						ColumnName =		"IsDeleted",
						DataType =			DataType.Boolean,
						IsInternal =		true,
						Validation =		new()
						{
							Mandatory = true
						}
					},
				]
			};
		}

		/// <summary>
		/// Describes the Moneda table: a mandatory Name of up to 100 characters, an optional Symbol
		/// of up to 20, and internal tenant, soft-delete and audit columns. Unlike the capture
		/// definitions it sets Categories to an empty string, leaves CanBeImported unset, and puts
		/// a KeyPosition on no column.
		/// </summary>
		private Repository Init_SosMoneda()
		{
			// As in the other methods, this range applies only to the TenantId column.
			int minValue = 1;
			int maxValue = int.MaxValue; // 2147483647;
			// Target-typed new() works here because the return type is Repository, and the entries
			// inside Columns take their type from that collection's element type.
			return new()
			{
				Name				= "SosMoneda",
				DisplayName			= L("SosRepositoryProvider.SosMoneda"),
				Categories			= "",
				Schema				= "Sos",
				TableOrViewName		= "Moneda",
				Alias				= "SosMoneda",
				Columns = [
					new()
					{
						// Id carries no Validation at all here, whereas the CuentaPerson capture
						// definition gives its Id an empty Validation object. CreatorUserId is the
						// only internal column in this list that is nullable.
						Name			= "Id",
						ColumnName		= "Id",
						DataType		= DataType.Integer,
						IsInternal		= true,
					},
					new()
					{
						Name			= L("SosMoneda.Name.Caption"),
						ColumnName		= "Name",
						DataType		= DataType.String,
						CharacterLength	= 100,
						Validation		= new()
						{
							Mandatory	= true,
						}
					},
					new()
					{
						Name			= L("SosMoneda.Symbol.Caption"),
						ColumnName		= "Symbol",
						DataType		= DataType.String,
						CharacterLength	= 20,
						IsNullable		= true,
					},
					new()
					{
						Name			= "TenantId",
						ColumnName		= "TenantId",
						DataType		= DataType.Byte,
						IsInternal		= true,
						Validation		= new()
						{
							Mandatory		= true,
							MinValue		= minValue,
							MaxValue		= maxValue,
						}
					},
					new()
					{
						Name			= "IsDeleted",
						ColumnName		= "IsDeleted",
						DataType		= DataType.Boolean,
						IsInternal		= true,
						Validation		= new()
						{
							Mandatory		= true,
						}
					},
					new()
					{
						Name			= "CreationTime",
						ColumnName		= "CreationTime",
						DataType		= DataType.Date,
						IsInternal		= true,
						Validation		= new()
						{
							Mandatory		= true
						}
					},
					new()
					{
						Name			= "CreatorUserId",
						ColumnName		= "CreatorUserId",
						DataType		= DataType.Integer,
						IsInternal		= true,
						IsNullable		= true,
					}
				]
			};
		}

		/// <summary>
		/// Describes the full SgrOperacion table with internal link columns rather than captured
		/// text: PersonId is mandatory and CuentaId is nullable. Five columns carry an
		/// InformationKind tag: SosOperacionId, PersonId, SosCuentaId, SosEmpresaOperacionId and
		/// SosSucursalOperacionId. It also holds ExpansionFromId, a Json ExpansionConfig, and
		/// CreationTime and CreatorUserId columns that the capture variant lacks. No column here
		/// sets HasOptions.
		/// </summary>
		private Repository Init_SosSgrOperacion()
		{
			// Used only by TenantId near the end of the list; no other column in this definition
			// sets MinValue or MaxValue.
			int minValue = 1;
			int maxValue = int.MaxValue; // 2147483647;
			return new()
			{
				Name				= "SosSgrOperacion",
				DisplayName			= L("SosSgrOperacion.Caption"),
				Categories			= "",
				Schema				= "Sos",
				TableOrViewName		= "SgrOperacion",
				Alias				= "SosSgrOperacion",
				Columns = [
					new()
					{
						// Id is a string of up to 128 characters here, while the capture variant
						// declares the same column with length 50. OperacionNro has no Validation
						// in this definition, so unlike in the capture form it is not marked
						// Mandatory.
						Name			= "Id",
						ColumnName		= "Id",
						DataType		= DataType.String,
						CharacterLength	= 128,
						IsInternal		= true,
						InformationKind	= "SosOperacionId"
					},
					new()
					{
						Name			= "EsManual",
						ColumnName		= "EsManual",
						DataType		= DataType.Boolean,
						IsInternal		= true,
					},
					new()
					{
						Name			= "Expansion",
						ColumnName		= "Expansion",
						DataType		= DataType.Byte,
						IsInternal		= true,
					},
					new()
					{
						Name			= "ExpansionFromId",
						ColumnName		= "ExpansionFromId",
						DataType		= DataType.String,
						CharacterLength	= 50,
						IsInternal		= true,
						IsNullable		= true,
					},
					new()
					{
						Name			= "ExpansionConfig",
						ColumnName		= "ExpansionConfig",
						DataType		= DataType.Json,
						IsInternal		= true,
						IsNullable		= true,
					},
					new()
					{
						Name			= L("SosSgrOperacion.OperacionNro.Caption"),
						ColumnName		= "OperacionNro",
						DataType		= DataType.String,
						CharacterLength	= 128,
					},
					new()
					{
						Name			= L("SosSgrOperacion.OperacionTipoId.Caption"),
						ColumnName		= "OperacionTipoId",
						DataType		= DataType.Integer,
						Validation		= new()
						{
							Mandatory		= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.FechaOperacion.Caption"),
						ColumnName		= "FechaOperacion",
						DataType		= DataType.Date,
						Validation		= new()
						{
							Mandatory		= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.FechaInformacion.Caption"),
						ColumnName		= "FechaInformacion",
						DataType		= DataType.Date,
						Validation		= new()
						{
							Mandatory		= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.PersonId.Caption"),
						ColumnName		= "PersonId",
						DataType		= DataType.Integer,
						IsInternal		= true,
						InformationKind	= "PersonId",
						Validation		= new()
						{
							Mandatory		= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.CuentaId.Caption"),
						ColumnName		= "CuentaId",
						DataType		= DataType.Integer,
						IsNullable		= true,
						IsInternal		= true,
						InformationKind	= "SosCuentaId"
					},
					new()
					{
						Name			= L("SosSgrOperacion.ProductoId.Caption"),
						ColumnName		= "ProductoId",
						DataType		= DataType.Integer,
						IsNullable		= true,
					},
					new()
					{
						Name			= L("SosSgrOperacion.OficialCuentaUserId.Caption"),
						ColumnName		= "OficialCuentaUserId",
						DataType		= DataType.Integer,
						IsNullable		= true,
					},
					new()
					{
						Name			= L("SosSgrOperacion.MonedaOperacionId.Caption"),
						ColumnName		= "MonedaOperacionId",
						DataType		= DataType.Integer,
						Validation		= new()
						{
							Mandatory		= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.MontoMonedaOperacion.Caption"),
						ColumnName		= "MontoMonedaOperacion",
						DataType		= DataType.Decimal,
						Validation		= new()
						{
							Mandatory		= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.MontoMonedaLocal.Caption"),
						ColumnName		= "MontoMonedaLocal",
						DataType		= DataType.Decimal,
						Validation		= new()
						{
							Mandatory		= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.Coeficiente.Caption"),
						ColumnName		= "Coeficiente",
						DataType		= DataType.Double,
					},
					new()
					{
						Name			= L("SosSgrOperacion.EmpresaTransaccionId.Caption"),
						ColumnName		= "EmpresaTransaccionId",
						DataType		= DataType.Byte,
						InformationKind	= "SosEmpresaOperacionId",
						Validation		= new()
						{
							Mandatory		= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.SucursalTransaccionId.Caption"),
						ColumnName		= "SucursalTransaccionId",
						DataType		= DataType.Byte,
						IsNullable		= true,
						InformationKind	= "SosSucursalOperacionId"
					},
					new()
					{
						Name			= "BusinessRules0",
						ColumnName		= "BusinessRules0",
						DataType		= DataType.Boolean,
						IsInternal		= true,
						Validation		= new()
					},
					new()
					{
						Name			= "TenantId",
						ColumnName		= "TenantId",
						DataType		= DataType.Byte,
						IsInternal		= true,
						Validation		= new()
						{
							Mandatory		= true,
							MinValue		= minValue,
							MaxValue		= maxValue,
						}
					},
					new()
					{
						Name			= "CreationTime",
						ColumnName		= "CreationTime",
						DataType		= DataType.Date,
						IsInternal		= true,
						Validation		= new()
						{
							Mandatory		= true
						}
					},
					new()
					{
						Name			= "CreatorUserId",
						ColumnName		= "CreatorUserId",
						DataType		= DataType.Integer,
						IsInternal		= true
					}
				]
			};
		}

		/// <summary>
		/// Capture form of SgrOperacion. It has its own Name but the same table and alias as the
		/// full SosSgrOperacion definition. Instead of PersonId and CuentaId it takes
		/// PersonIdentification with its type, plus CuentaNumero, CuentaTipoId and CuentaEmpresaId.
		/// The person columns are marked Mandatory while the account columns are not. Columns that
		/// pick from a list set HasOptions. With spbe false the list has 23 columns; with spbe true
		/// it has 22.
		/// </summary>
		private Repository Init_SosSgrOperacionCaptureOnly(bool spbe)
		{
			// Only the final TenantId column uses these bounds.
			int minValue = 1;
			int maxValue = int.MaxValue; // 2147483647;
			// Categories "SosCapture" and CanBeImported = true are set here and in the
			// CuentaPerson capture definition, and on no other repository in this file.
			return new Repository
			{
				Name					= "SosSgrOperacionCaptureOnly",
				DisplayName				= L("SosRepositoryProvider.SosSgrOperacionCaptureOnly"),
				Categories				= "SosCapture",
				CanBeImported			= true,
				Schema					= "Sos",
				TableOrViewName			= "SgrOperacion",
				Alias					= "SosSgrOperacion",
				Columns = [
					new()
					{
						// Id here is internal with an empty Validation object and a 50-character
						// limit. EsManual, Expansion and BusinessRules0 are also internal yet
						// marked Mandatory, so a captured row needs values for them even though
						// they are flagged internal.
						Name			= "Id",
						ColumnName		= "Id",
						DataType		= DataType.String,
						CharacterLength	= 50,
						IsInternal		= true,
						Validation		= new()
					},
					new()
					{
						Name			= "EsManual",
						ColumnName		= "EsManual",
						DataType		= DataType.Boolean,
						IsInternal		= true,
						Validation		= new()
						{
							Mandatory	= true,
						}
					},
					new()
					{
						Name			= "Expansion",
						ColumnName		= "Expansion",
						DataType		= DataType.Byte,
						IsInternal		= true,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.OperacionNro.Caption"),
						ColumnName		= "OperacionNro",
						DataType		= DataType.String,
						CharacterLength	= 128,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.OperacionTipoId.Caption"),
						ColumnName		= "OperacionTipoId",
						DataType		= DataType.Integer,
						HasOptions		= true,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.FechaOperacion.Caption"),
						ColumnName		= "FechaOperacion",
						DataType		= DataType.Date,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.FechaInformacion.Caption"),
						ColumnName		= "FechaInformacion",
						DataType		= DataType.Date,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacionCaptureOnly.PersonIdentification"),
						ColumnName		= "PersonIdentification",
						DataType		= DataType.String,
						CharacterLength	= 128,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacionCaptureOnly.PersonIdentificationTypeId"),
						ColumnName		= "PersonIdentificationTypeId",
						DataType		= DataType.Integer,
						HasOptions		= true,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					.. (spbe) ? Array.Empty<RepositoryColumn>() : new RepositoryColumn[] { new RepositoryColumn
					{
						// Same spread as in the CuentaPerson capture. When spbe is true, an empty
						// array is spliced in and PersonEmpresaId is dropped. When spbe is false,
						// the column goes right after PersonIdentificationTypeId and before
						// CuentaNumero, and the rest of the order stays unchanged.
						Name			= L("SosSgrOperacionCaptureOnly.PersonEmpresaId"),
						ColumnName		= "PersonEmpresaId",
						DataType		= DataType.Byte,
						HasOptions		= true,
						Validation		= new()
						{
							Mandatory	= true
						}
					} },
					new()
					{
						Name			= L("SosSgrOperacionCaptureOnly.CuentaNumero"),
						ColumnName		= "CuentaNumero",
						DataType		= DataType.String,
						CharacterLength	= 30,
						Validation		= new()
					},
					new()
					{
						Name			= L("SosSgrOperacionCaptureOnly.CuentaTipoId"),
						ColumnName		= "CuentaTipoId",
						DataType		= DataType.Integer,
						HasOptions		= true,
						Validation		= new()
					},
					new()
					{
						Name			= L("SosSgrOperacionCaptureOnly.CuentaEmpresaId"),
						ColumnName		= "CuentaEmpresaId",
						DataType		= DataType.Byte,
						HasOptions		= true,
						Validation		= new()
					},
					new()
					{
						Name			= L("SosSgrOperacion.ProductoId.Caption"),
						ColumnName		= "ProductoId",
						DataType		= DataType.Integer,
						HasOptions		= true
					},
					new()
					{
						Name			= L("SosSgrOperacion.OficialCuentaUserId.Caption"),
						ColumnName		= "OficialCuentaUserId",
						DataType		= DataType.Integer,
						HasOptions		= true
					},
					new()
					{
						Name			= L("SosSgrOperacion.MonedaOperacionId.Caption"),
						ColumnName		= "MonedaOperacionId",
						DataType		= DataType.Integer,
						HasOptions		= true,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.MontoMonedaOperacion.Caption"),
						ColumnName		= "MontoMonedaOperacion",
						DataType		= DataType.Decimal,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.MontoMonedaLocal.Caption"),
						ColumnName		= "MontoMonedaLocal",
						DataType		= DataType.Decimal,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.Coeficiente.Caption"),
						ColumnName		= "Coeficiente",
						DataType		= DataType.Double,
						Validation		= new()
					},
					new()
					{
						Name			= L("SosSgrOperacion.EmpresaTransaccionId.Caption"),
						ColumnName		= "EmpresaTransaccionId",
						DataType		= DataType.Byte,
						HasOptions		= true,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= L("SosSgrOperacion.SucursalTransaccionId.Caption"),
						ColumnName		= "SucursalTransaccionId",
						DataType		= DataType.Byte,
						HasOptions		= true,
						Validation		= new()
					},
					new()
					{
						Name			= "BusinessRules0",
						ColumnName		= "BusinessRules0",
						DataType		= DataType.Boolean,
						IsInternal		= true,
						Validation		= new()
						{
							Mandatory	= true
						}
					},
					new()
					{
						Name			= "TenantId",
						ColumnName		= "TenantId",
						DataType		= DataType.Byte,
						IsInternal		= true,
						Validation		= new()
						{
							Mandatory		= true,
							MinValue		= minValue,
							MaxValue		= maxValue
						}
					}
				]
			};
		}
	}
}
