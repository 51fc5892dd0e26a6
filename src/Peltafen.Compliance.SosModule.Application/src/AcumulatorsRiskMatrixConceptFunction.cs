/*
 * Scores a person for a risk matrix by reading accumulated values from a configured accumulator
 * and mapping each value to the highest risk level among the given ranges. The same parameter
 * names drive three paths. GetParameters declares them, GetParameterOptions fills the pick-lists a
 * user chooses from, and ComputeIgr reads the chosen values back to run the computation. The
 * option lists are cached inside the instance for one tenant at a time. Asking for a different
 * tenant drops every cached list before any lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Abp;
using Abp.Authorization;
using Abp.Localization;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Linq.Extensions;
using Abp.Extensions;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RiskMatrix;
using Peltafen.Compliance.RiskMatrix.Functions;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule
{
    public class AcumulatorsRiskMatrixConceptFunction : ComplianceDomainServiceBase, IRiskMatrixConceptFunction
    {
        #region Constants

        /// <summary>
        /// Parameter names shared by GetParameters, GetParameterOptions and ComputeIgr; the stored
        /// parameter values are found by these exact strings, so renaming one breaks lookups in all
        /// three.
        /// </summary>
        private const string AcumulatorConfigIdParam = "AcumulatorConfigId";
        private const string PeriodParam             = "Period";
        private const string PropertyParam           = "Property";
        private const string ColumnParam             = "Column";
        private const string ColumnValueParam        = "ColumnValue";

        #endregion


        #region Fields

        /// <summary>
        /// Produces the numeric values that ComputeIgr compares against the risk ranges.
        /// </summary>
        private readonly SosAcumulatorRepository _acumulatorRepository;

        /// <summary>
        /// Null means the configuration list has not been loaded for the current tenant;
        /// GetParameterOptions fills it lazily and resets it to null on a tenant change.
        /// </summary>
        private NameValue[] _acumulatorConfigurations;
        /// <summary>
        /// Tenant that every cached option list belongs to. It starts as null, so a first call with
        /// a null tenant skips the reset, which is harmless because the caches are still empty.
        /// </summary>
        private int? _optionsTenantId;

        /// <summary>
        /// Per-instance caches of option lists, all for the tenant _optionsTenantId. Period and
        /// Column are keyed by the configuration id text, and ColumnValue by "id.column".
        /// </summary>
        private readonly Dictionary<string, NameValue[]> _acumulatorPeriods;
        private readonly Dictionary<string, NameValue[]> _acumulatorColumns;
        private readonly Dictionary<string, NameValue[]> _acumulatorColumnValues;

        #endregion


        #region Constructors

        public AcumulatorsRiskMatrixConceptFunction(SosAcumulatorRepository acumulatorRepository)
        {
            // Makes L() resolve the localization keys used below against the "Sos" source.
            LocalizationSourceName = "Sos";

            _acumulatorRepository          = acumulatorRepository;

            _acumulatorConfigurations      = null;

            _acumulatorPeriods             = new Dictionary<string, NameValue[]>(16);
            _acumulatorColumns             = new Dictionary<string, NameValue[]>(16);
            _acumulatorColumnValues        = new Dictionary<string, NameValue[]>(16);
        }

        #endregion


        #region IRiskMatrixConceptFunction Implementation

        public string              FunctionName    => nameof(AcumulatorsRiskMatrixConceptFunction);
        public string              DisplayName     => L(nameof(AcumulatorsRiskMatrixConceptFunction) + ".DisplayName");
        public string              Description     => L(nameof(AcumulatorsRiskMatrixConceptFunction) + ".Description");
        public IgrMapMode IgrMapMode {         get => IgrMapMode.Value;}

        /// <summary>
        /// Reads the parameter values by name, loads the accumulator configuration, then scans the
        /// person's values and returns the highest risk level found with that value formatted as
        /// text, or level 0 with no text. It uses the caller's context directly and shares no
        /// cached state with GetParameterOptions.
        /// </summary>
        public ComputationResult ComputeIgr(ComplianceDbContext         cntx, 
                                            int                         tenantId,
                                            long              personId,
                                            DateTime? fromPeriod,
                                            DateTime? toPeriod,
                                            FunctionParameterCollection parameters, 
                                            RangeConceptItemCollection  rangeItems, 
                                            FunctionConceptIgrMapOptionCollection igrMapOptions)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            if (cntx == null)          throw new ArgumentNullException(nameof(cntx));
            if (parameters == null)    throw new ArgumentNullException(nameof(parameters));
            if (rangeItems == null)    throw new ArgumentNullException(nameof(rangeItems));
            // Zero is accepted; only negative person ids are rejected.
            if (personId < 0)          throw new ArgumentOutOfRangeException(nameof(personId));


            // A missing parameter, or one whose Value is null, yields null here rather than
            // throwing; the required trio is checked just below.
            string acumId = 
                parameters.FirstOrDefault(x => x.Name == AcumulatorConfigIdParam)?.Value?.ToString();

            string period =
                parameters.FirstOrDefault(x => x.Name == PeriodParam)?.Value?.ToString();
            
            string data  =
                parameters.FirstOrDefault(x => x.Name == PropertyParam)?.Value?.ToString();
            
            string col   =
                parameters.FirstOrDefault(x => x.Name == ColumnParam)?.Value?.ToString();
            
            string colValue   =
                parameters.FirstOrDefault(x => x.Name == ColumnValueParam)?.Value?.ToString();


            // Column and ColumnValue are optional and are passed on as null when absent; only the
            // id, period and property must be present. The id text must parse as a long for the
            // lookup below.
            if (acumId != null && period != null && data != null)
            {
                var acumulator = 
                    cntx.SosAcumulatorConfiguration
                        .AsNoTracking()
                        .FirstOrDefault(x => x.Id == long.Parse(acumId));

                // Same tenant and soft-delete filter that GetParameterOptions applies, so an id
                // from another tenant or a deleted configuration gives level 0 instead of an
                // error.
                if (acumulator != null && 
                    acumulator.TenantId == tenantId &&
                    !acumulator.IsDeleted)
                {
                    // Values are limited to this person and, when given, to the
                    // fromPeriod/toPeriod window.
                    var values =
                        _acumulatorRepository.GetPropertyValuesForIgrComputation(acumulator, 
                                                                                 period , data, 
                                                                                 col, colValue, 
                                                                                 personId, 
                                                                                 fromPeriod,
                                                                                 toPeriod);

                    // highestSeverity stays 0 until some value falls inside a range with a
                    // positive risk level; sevVal keeps the value that produced it.
                    int highestSeverity = 0;
                    decimal sevVal      = 0;
                    foreach (var val in values)
                    {
                        // Both bounds are inclusive. When ranges overlap, the first matching range
                        // in collection order wins, even if a later one has a higher level.
                        var range =
                            rangeItems.FirstOrDefault(x => val >= x.Minimum &&
                                                           val <= x.Maximum);

                        // Strict comparison: when two values reach the same level, the earlier one
                        // is kept. Example: values 120 and 800 with ranges 0–500 at level 2 and
                        // 501–1000 at level 4 give level 4 and value 800.
                        if (range != null && range.RiskLevel > highestSeverity)
                        {
                            highestSeverity = range.RiskLevel;
                            sevVal = val;
                        }

                        // Reaching level 5 or higher ends the scan, so later values are never
                        // examined and sevVal is the first value that reached that level.
                        if (highestSeverity >= 5)  //No need to check for more with current method
                            break;
                    }

                    // A level of 0 means no value matched, and it falls through to the empty
                    // result.
                    if (highestSeverity > 0)
                    {
                        // The "N" format with zero decimal digits rounds to a whole number and
                        // inserts group separators from the "Globals" localization source. For
                        // example, 12345.6 becomes 12,346 if the group separator is ",".
                        var nfo = 
                            new NumberFormatInfo
                            {
                                NumberDecimalDigits   = 0,
                                NumberGroupSeparator  = LocalizationManager.GetString("Globals", "Fmt.NumberGroupSeparator"),
                                NumberDecimalSeparator= LocalizationManager.GetString("Globals", "Fmt.NumberDecimalSeparator")
                            };
                        var ret = sevVal.ToString("N", nfo);
                        return new ComputationResult(highestSeverity, ret);
                    }
                }
            }
            // Reached when a required parameter is missing, the configuration is not visible to
            // this tenant, or no value matched a positive-level range.
            return new ComputationResult(0, null);
        }

        /// <summary>
        /// The function maps by value, so it offers no map options and always returns an empty
        /// array.
        /// </summary>
        public FunctionIgrMapOptionDescriptor[]    GetIgrMapOptions(int?                                 tenantId)
        {
            //  No IGR Map Options 
            return Array.Empty<FunctionIgrMapOptionDescriptor>();
        }

        /// <summary>
        /// Returns the pick-list for one parameter. Lists that depend on the selected accumulator
        /// id, or on the id plus the selected column, are read from the parameters array and
        /// memoized in the dictionaries. Unknown names or missing prerequisites give an empty
        /// array.
        /// </summary>
        public NameValue[] GetParameterOptions(int? tenantId, ComplianceDbContext cntx, string parameterName, NameValue[] parameters)
        {
            // The option lists are cached for one tenant; a call for another tenant drops them.
            if (_optionsTenantId != tenantId)
            {
                _acumulatorConfigurations = null;
                _acumulatorPeriods.Clear();
                _acumulatorColumns.Clear();
                _acumulatorColumnValues.Clear();
                _optionsTenantId = tenantId;
            }

            // The configuration list needs no other parameter, so it is resolved before the id is
            // read from parameters.
            if (AcumulatorConfigIdParam.Equals(parameterName))  //Field 'AcumulatorConfigId'  -->  List of acumulators
            {
                // Filled on the first request and reused on later calls for the same tenant for
                // as long as this instance lives.
                if (_acumulatorConfigurations == null)
                    _acumulatorConfigurations = cntx.SosAcumulatorConfiguration
                                                    .AsNoTracking()
                                                    .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                                                    .OrderBy(x => x.Name)
                                                    .Select(x => new NameValue(x.Name, x.Id.ToString()))
                                                    .ToArray();

                return _acumulatorConfigurations;
            }

            // The property list is fixed and is built on every call, with labels localized each
            // time. The Value strings are passed unchanged to ComputeIgr as the Property
            // parameter.
            if (PropertyParam.Equals(parameterName))  //Field 'Property'  -->  List of properties
                return new[]
                {
                    new NameValue(L("DS.Col.AcumulatorPropety.Count"), "Count"),
                    new NameValue(L("DS.Col.AcumulatorPropety.Total"), "Total"),
                    new NameValue(L("DS.Col.AcumulatorPropety.Average"), "Average"),
                    new NameValue(L("DS.Col.AcumulatorPropety.AnualAverage"), "AnualAverage"),
                    new NameValue(L("DS.Col.AcumulatorPropety.Maximum"), "Maximum"),
                    new NameValue(L("DS.Col.AcumulatorPropety.Minimum"), "Minimum")
                };


            // The parameters array may be null, for example before anything is selected. That
            // leaves acumIdParam null and leads to the empty result at the end.
            var acumIdParam = parameters?.FirstOrDefault(x => x.Name == AcumulatorConfigIdParam)?.Value;

            // A non-numeric id is treated like a missing one. The raw text, not the parsed number,
            // is used as the cache key, so "42" and "042" are cached separately.
            if (acumIdParam != null && long.TryParse(acumIdParam, out var acumId))
            {
                if (PeriodParam.Equals(parameterName))  //Field 'Period'  -->  List of Periods (acumulator with selected Id)
                {
                    // A result is cached even when it is empty. An id that is not found, or
                    // belongs to another tenant, stays empty until the tenant changes or a new
                    // instance is created.
                    if (!_acumulatorPeriods.ContainsKey(acumIdParam))
                    {
                        var sosAcum = 
                            cntx.SosAcumulatorConfiguration
                                .AsNoTracking()
                                .FirstOrDefault(x => x.Id == acumId);

                        if (sosAcum != null && sosAcum.TenantId == tenantId && !sosAcum.IsDeleted)
                        {
                            // Periods are listed in a fixed order from daily to yearly, one per
                            // flag set on the configuration. Each single-letter code is what
                            // ComputeIgr receives as the Period value.
                            var ret = new List<NameValue>(8);

                            if (sosAcum.Diario)
                                ret.Add(new NameValue(L("SosAcumulatorConfiguration.Diario.Caption"), "D"));

                            if (sosAcum.Mensual)
                                ret.Add(new NameValue(L("SosAcumulatorConfiguration.Mensual.Caption"), "M"));

                            if (sosAcum.Bimestral)
                                ret.Add(new NameValue(L("SosAcumulatorConfiguration.Bimestral.Caption"), "B"));

                            if (sosAcum.Trimestral)
                                ret.Add(new NameValue(L("SosAcumulatorConfiguration.Trimestral.Caption"), "T"));

                            if (sosAcum.Cuatrimestral)
                                ret.Add(new NameValue(L("SosAcumulatorConfiguration.Cuatrimestral.Caption"), "C"));

                            if (sosAcum.Semestral)
                                ret.Add(new NameValue(L("SosAcumulatorConfiguration.Semestral.Caption"), "S"));

                            if (sosAcum.Anual)
                                ret.Add(new NameValue(L("SosAcumulatorConfiguration.Anual.Caption"), "A"));

                            _acumulatorPeriods[acumIdParam] = ret.ToArray();
                        }
                        else
                        {
                            // Marks the id as looked up, so a missing or foreign configuration is
                            // not queried again.
                            _acumulatorPeriods[acumIdParam] = Array.Empty<NameValue>();
                        }
                    }

                    return _acumulatorPeriods[acumIdParam];
                }


                if (ColumnParam.Equals(parameterName))  //Field 'Column'  -->  List of Columns (acumulator with selected Id)
                {
                    if (!_acumulatorColumns.ContainsKey(acumIdParam))
                    {
                        var sosAcum =
                            cntx.SosAcumulatorConfiguration
                                .AsNoTracking()
                                .FirstOrDefault(x => x.Id == acumId);

                        if (sosAcum != null && sosAcum.TenantId == tenantId && !sosAcum.IsDeleted)
                        {
                            // Columns are stored as JSON on the configuration, and the empty array
                            // is the fallback that DeserializeFromJson is given.
                            var sosColumns = 
                                sosAcum.SerializedColumns.DeserializeFromJson(Array.Empty<SosAcumulatorColumn>());

                            // Only these five columns are offered. They are the same names the
                            // ColumnValue branch knows how to list values for, and any other
                            // configured column is filtered out.
                            var validcols  = 
                                new[]
                                {
                                    "ProductoId",
                                    "OrigenFondosId",
                                    "ModalidadPagoId",
                                    "CanalOperacionId",
                                    "MonedaOperacionId"
                                };

                            _acumulatorColumns[acumIdParam] = 
                                sosColumns.Where(x => validcols.Contains(x.ColumnName))
                                          .Select(x => new NameValue(x.DisplayName, x.ColumnName))
                                          .ToArray();
                        }
                        else
                        {
                            _acumulatorColumns[acumIdParam] = Array.Empty<NameValue>();
                        }
                    }

                    return _acumulatorColumns[acumIdParam];
                }


                if (ColumnValueParam.Equals(parameterName))  //Field 'ColumnValue'  -->  List of Values  (acumulator with selected Id and column with selected name)
                {
                    // ColumnValue depends on both the selected id and the selected column, so
                    // nothing is returned until a column has been chosen.
                    var colParam = parameters?.FirstOrDefault(x => x.Name == ColumnParam)?.Value;
                    if (colParam.IsPresent())
                    {
                        // Composite cache key, for example "42.ProductoId" for accumulator 42 and
                        // the product column.
                        var key = $"{acumIdParam}.{colParam}";
                        if (!_acumulatorColumnValues.ContainsKey(key))
                        {
                            // Each column maps to its own catalog: four come from Descriptives
                            // under different partition keys, sorted by description, and the
                            // option value is the entry id as text.
                            if ("ProductoId".Equals(colParam))
                            {
                                _acumulatorColumnValues[key] =
                                    cntx.Descriptives
                                        .AsNoTracking()
                                        .Where(x => x.PartitionKey == "Sos.Producto" && x.TenantId == tenantId && !x.IsDeleted)
                                        .OrderBy(x => x.Description)
                                        .Select(x => new NameValue(x.Description, x.Id.ToString()))
                                        .ToArray();
                            }
                            else if ("OrigenFondosId".Equals(colParam))
                            {
                                _acumulatorColumnValues[key] =
                                    cntx.Descriptives
                                        .AsNoTracking()
                                        .Where(x => x.PartitionKey == "Sos.OrigenFondos" && x.TenantId == tenantId && !x.IsDeleted)
                                        .OrderBy(x => x.Description)
                                        .Select(x => new NameValue(x.Description, x.Id.ToString()))
                                        .ToArray();
                            }
                            else if ("ModalidadPagoId".Equals(colParam))
                            {
                                _acumulatorColumnValues[key] =
                                    cntx.Descriptives
                                        .AsNoTracking()
                                        .Where(x => x.PartitionKey == "Sos.ModalidadPago" && x.TenantId == tenantId && !x.IsDeleted)
                                        .OrderBy(x => x.Description)
                                        .Select(x => new NameValue(x.Description, x.Id.ToString()))
                                        .ToArray();
                            }
                            else if ("CanalOperacionId".Equals(colParam))
                            {
                                _acumulatorColumnValues[key] =
                                    cntx.Descriptives
                                        .AsNoTracking()
                                        .Where(x => x.PartitionKey == "People.CanalOperacion" && x.TenantId == tenantId && !x.IsDeleted)
                                        .OrderBy(x => x.Description)
                                        .Select(x => new NameValue(x.Description, x.Id.ToString()))
                                        .ToArray();
                            }
                            else if ("MonedaOperacionId".Equals(colParam))
                            {
                                // Currencies come from their own table and are sorted by name
                                // instead of description.
                                _acumulatorColumnValues[key] =
                                    cntx.SosMoneda
                                        .AsNoTracking()
                                        .Where(x => x.TenantId == tenantId && !x.IsDeleted)
                                        .OrderBy(x => x.Name)
                                        .Select(x => new NameValue(x.Name, x.Id.ToString()))
                                        .ToArray();
                            }
                            else
                            {
                                // Column names outside the five known ones get an empty list,
                                // which is cached like any other result.
                                _acumulatorColumnValues[key] = Array.Empty<NameValue>();
                            }
                        }

                        return _acumulatorColumnValues[key];
                    }
                }
            }

            // Covers unknown parameter names, a missing or non-numeric accumulator id, and a
            // ColumnValue request without a column.
            return Array.Empty<NameValue>();
        }
        /// <summary>
        /// Declares the five parameters in display order. Only the id, period and property are
        /// required, matching the null checks in ComputeIgr. The id and the column trigger an
        /// options reload because the Period and Column lists depend on the id, and the ColumnValue
        /// list depends on the column.
        /// </summary>
        public FunctionParameterDescriptor[] GetParameters(int? tenantId, ComplianceDbContext dbContext)
        {
            return new[]
            {
                new FunctionParameterDescriptor
                {
                    // Declared as Int32, while ComputeIgr and GetParameterOptions parse the stored
                    // text as a long.
                    DisplayName   = L("AcumulatorsRiskMatrixConceptFunction.Param.AcumulatorConfigId"),
                    Name          = AcumulatorConfigIdParam,
                    DataType      = DataType.Int32,
                    Required      = true,
                    HasOptions    = true,
                    TriggersOptionsReload = true,
                },
                new FunctionParameterDescriptor
                {
                    DisplayName = L("AcumulatorsRiskMatrixConceptFunction.Param.Period"),
                    Name        = PeriodParam,
                    DataType    = DataType.String,
                    Required    = true,
                    HasOptions  = true,
                },
                new FunctionParameterDescriptor
                {
                    DisplayName = L("AcumulatorsRiskMatrixConceptFunction.Param.Property"),
                    Name        = PropertyParam,
                    DataType    = DataType.String,
                    Required    = true,
                    HasOptions  = true,
                },
                new FunctionParameterDescriptor
                {
                    DisplayName = L("AcumulatorsRiskMatrixConceptFunction.Param.Column"),
                    Name        = ColumnParam,
                    DataType    = DataType.String,
                    HasOptions  = true,
                    TriggersOptionsReload = true,
                },
                new FunctionParameterDescriptor
                {
                    DisplayName = L("AcumulatorsRiskMatrixConceptFunction.Param.ColumnValue"),
                    Name        = ColumnValueParam,
                    DataType    = DataType.String,
                    HasOptions  = true,
                },
            };
        }

        #endregion
    }
}
