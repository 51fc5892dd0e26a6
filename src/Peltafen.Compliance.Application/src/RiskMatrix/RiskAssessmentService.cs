/*
 * Scores a customer or supplier against a risk matrix. Each concept in the matrix gets a level
 * from 1 to 5, is weighted, and the weights are summed into a total that four thresholds map to an
 * overall level. The public ExecuteRiskEvaluation resolves and caches the segmented-data services
 * and concept functions, deserializes and validates the matrix, and dispatches to the customer or
 * supplier evaluator. That evaluator runs the matching type-specific concept evaluator for each
 * concept, and those evaluators pull period-filtered records or call a function. The cached
 * services, functions and data-set descriptions are instance state shared by every evaluator,
 * filled lazily on the first evaluation and released in Dispose. The private evaluators rely on
 * that cache, so they only work after ExecuteRiskEvaluation has filled it.
 */
using Abp;
using Abp.Application.Features;
using Abp.Auditing;
using Abp.Data;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.Logging;
using Abp.Timing;
using Abp.Timing.Timezone;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.RiskMatrix.Functions;
using Peltafen.Compliance.RiskMatrix.Operational;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.RiskMatrix;

/// <summary>
/// Each instance is bound to one tenant and one batch execution id for its whole life, and it keeps
/// the services and functions it resolves until it is disposed.
/// </summary>
public class RiskAssessmentService: ComplianceDomainServiceBase, IDisposable
{
    /// <summary>
    /// Used as the filter in every database lookup and segmented-data call, stamped on every
    /// produced record, and written into every log prefix.
    /// </summary>
    private readonly int _tenantId;
    /// <summary>
    /// Stamped on new assessments as BatchExecutionId and compared with the latest stored
    /// assessment, so an entity already evaluated in this run is skipped.
    /// </summary>
    private readonly string _executionId;

    /// <summary>
    /// Keyed by each service's ServiceName and filled together with the services.
    /// GetDataSetColumnName reads it to find column display names. If two services share a name,
    /// the later one overwrites the earlier.
    /// </summary>
    private Dictionary<string, DataSet[]>       _dataSets;
    /// <summary>
    /// Null means the cache has not been filled yet. CacheServicesAndFunctions, GetCachedService
    /// and Dispose all test for that.
    /// </summary>
    private ISegmentedInfoService[]             _segmentedInfoServices;
    /// <summary>
    /// Looked up by FunctionName when a FunctionConcept is evaluated, and by GetDataSetColumnName
    /// for the function's display name.
    /// </summary>
    private IRiskMatrixConceptFunction[]        _conceptFunctions;

    public RiskAssessmentService(int tenantId, string executionId) 
    {
        ThrowHelper.EnsureTenantId(tenantId);
        // The execution id must hold non-whitespace text, because it is compared with the
        // BatchExecutionId of stored assessments to decide whether to skip an entity.
        if (string.IsNullOrWhiteSpace(executionId))
            throw new ArgumentException("'executionId' cannot be null or whitespace.", nameof(executionId));

        // The L() lookups in EnsureValidMatrixConfiguration resolve against this source. The
        // risk-level labels and the number separators are read explicitly from the "Globals"
        // source instead.
        LocalizationSourceName = "RiskMatrix";

        _tenantId = tenantId;
        _executionId = executionId;

        // Starting both caches as null lets the first ExecuteRiskEvaluation resolve them and lets
        // Dispose tell whether there is anything to release.
        _segmentedInfoServices = null;
        _conceptFunctions = null;
    }

    /// <summary>
    /// Fills the caches once per instance, and later calls do nothing. Each service's data sets are
    /// fetched by blocking on its task, which keeps the method synchronous. Because the instance
    /// belongs to one tenant, the cached data sets are per tenant.
    /// </summary>
    private void CacheServicesAndFunctions() 
    {
        if (_segmentedInfoServices == null) 
        {
            _segmentedInfoServices = IocManager.Instance.ResolveAll<ISegmentedInfoService>();
            // 32 is only the starting capacity; the dictionary grows with the number of resolved
            // services.
            _dataSets = new Dictionary<string, DataSet[]>(32);
            foreach (var service in _segmentedInfoServices) 
                _dataSets[service.ServiceName] = service.GetDataSetsAsync(_tenantId).GetAwaiter().GetResult();
        }
        // Functions are cached on their own, so a null function cache is refilled even when the
        // services are already cached.
        if (_conceptFunctions == null) 
            _conceptFunctions = IocManager.Instance.ResolveAll<IRiskMatrixConceptFunction>();   
    }

    /// <summary>
    /// Returns true only when the new assessment matches prev in overall level, total and every
    /// concept field listed below. A null prev returns false, so a first evaluation is never
    /// dropped. If either concept list is null, only the level and the total are compared.
    /// </summary>
    private static bool CompareAssessments(RiskAssessment prev, RiskAssessment assessment) 
    {
        if (prev == null) return false;
        if (prev.Igr != assessment.Igr) return false;
        if (!prev.PonderacionTotal.Equals(assessment.PonderacionTotal)) return false;
        if (prev.Concepts != null && assessment.Concepts != null) 
        {
            if (prev.Concepts.Count != assessment.Concepts.Count) return false;
            // The comparison goes position by position, so it matches only when both lists are in
            // the same order. The callers load prev's concepts ordered by Index, and the new
            // concepts follow the matrix order.
            for (int i = 0; i < prev.Concepts.Count; i++) 
            {
                var cs1 = prev.Concepts.ElementAt(i);
                var cs2 = assessment.Concepts.ElementAt(i);
                if (cs1.Index != cs2.Index) return false;
                if (cs1.Igr != cs2.Igr) return false;
                if (cs1.Ponderacion != cs2.Ponderacion) return false;
                if (cs1.ResultIsDefault != cs2.ResultIsDefault) return false;
                if (cs1.EvaluatedValue != cs2.EvaluatedValue) return false;
                if (cs1.Name != cs2.Name) return false;
                if (cs1.Weight != cs2.Weight) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The thresholds are inclusive upper bounds. With levels 20/40/60/80, a total of 20 gives 1,
    /// 45 gives 3, and 80.01 gives 5. The result depends on the ascending order that
    /// EnsureValidMatrixConfiguration requires.
    /// </summary>
    private static int ComputeIgr(RiskAssessment assessment) 
    {
        if (assessment.PonderacionTotal <= assessment.RiskLevel1) return 1;
        if (assessment.PonderacionTotal <= assessment.RiskLevel2) return 2;
        if (assessment.PonderacionTotal <= assessment.RiskLevel3) return 3;
        if (assessment.PonderacionTotal <= assessment.RiskLevel4) return 4;
        return 5;
    }

    /// <summary>
    /// Builds an inclusive window from today's local date (Clock.Now with the time dropped). Each
    /// window ends one second before the start of the next period. Any mode not listed yields null
    /// for both bounds, and those nulls are passed on unchanged to the services and functions.
    /// </summary>
    private static void ComputePeriod(ConceptEvaluationMode mode, out DateTime? fromPeriod, out DateTime? toPeriod) 
    {
        DateTime date = Clock.Now.Date;
        switch (mode) 
        {
            case ConceptEvaluationMode.CurrentYear:
                fromPeriod = new DateTime(date.Year, 1, 1);
                // For example, on 2023-07-31 the window is 2023-01-01 00:00:00 to 2023-12-31
                // 23:59:59.
                toPeriod = fromPeriod.Value.AddYears(1).AddSeconds(-1);
                break;

            case ConceptEvaluationMode.PreviousYear:
                // For example, on 2023-07-31 the window is 2022-01-01 00:00:00 to 2022-12-31
                // 23:59:59.
                fromPeriod = new DateTime(date.Year, 1, 1).AddYears(-1);
                toPeriod = fromPeriod.Value.AddYears(1).AddSeconds(-1);
                break;

            case ConceptEvaluationMode.CurrentMonth:
                fromPeriod = new DateTime(date.Year, date.Month, 1);
                toPeriod = fromPeriod.Value.AddMonths(1).AddSeconds(-1);
                break;

            case ConceptEvaluationMode.PreviousMonth:
                // AddMonths crosses the year boundary, so on 2023-01-10 the window is 2022-12-01
                // 00:00:00 to 2022-12-31 23:59:59.
                fromPeriod = new DateTime(date.Year, date.Month, 1).AddMonths(-1);
                toPeriod = fromPeriod.Value.AddMonths(1).AddSeconds(-1);
                break;

            // Quarters are calendar quarters starting in January, April, July and October.
            case ConceptEvaluationMode.CurrentQuarter:
                if (date.Month >= 1 && date.Month < 4) 
                {
                    fromPeriod = new DateTime(date.Year, 1, 1);
                    toPeriod = new DateTime(date.Year, 4, 1).AddSeconds(-1);
                }
                else if (date.Month >= 4 && date.Month < 7) 
                {
                    fromPeriod = new DateTime(date.Year, 4, 1);
                    toPeriod = new DateTime(date.Year, 7, 1).AddSeconds(-1);
                }
                else if (date.Month >= 7 && date.Month < 10) 
                {
                    fromPeriod = new DateTime(date.Year, 7, 1);
                    toPeriod = new DateTime(date.Year, 10, 1).AddSeconds(-1);
                }
                else 
                {
                    fromPeriod = new DateTime(date.Year, 10, 1);
                    // The fourth quarter ends on 31 December at 23:59:59, built as January 1 of
                    // the next year minus one second.
                    toPeriod = new DateTime(date.Year, 1, 1).AddYears(1).AddSeconds(-1);
                }
                break;

            case ConceptEvaluationMode.PreviousQuarter:
                if (date.Month >= 1 && date.Month < 4) 
                {
                    // In the first quarter the previous quarter wraps into last year: on
                    // 2023-02-05 the window is 2022-10-01 00:00:00 to 2022-12-31 23:59:59.
                    fromPeriod = new DateTime(date.Year, 10, 1).AddYears(-1);
                    toPeriod = new DateTime(date.Year, 1, 1).AddSeconds(-1);
                }
                else if (date.Month >= 4 && date.Month < 7) 
                {
                    fromPeriod = new DateTime(date.Year, 1, 1);
                    toPeriod = new DateTime(date.Year, 4, 1).AddSeconds(-1);
                }
                else if (date.Month >= 7 && date.Month < 10) 
                {
                    fromPeriod = new DateTime(date.Year, 4, 1);
                    toPeriod = new DateTime(date.Year, 7, 1).AddSeconds(-1);
                }
                else 
                {
                    fromPeriod = new DateTime(date.Year, 7, 1);
                    toPeriod = new DateTime(date.Year, 10, 1).AddSeconds(-1);
                }
                break;

            case ConceptEvaluationMode.Last30Days:
                // Rolling windows exclude today. They end at 23:59:59 yesterday and start 31, 61,
                // 91 or 366 days before today's midnight. On 2023-07-31 this case gives 2023-06-30
                // 00:00:00 to 2023-07-30 23:59:59.
                fromPeriod = new DateTime(date.Year, date.Month, date.Day).AddDays(-31);
                toPeriod = new DateTime(date.Year, date.Month, date.Day).AddSeconds(-1);
                break;

            case ConceptEvaluationMode.Last60Days:
                fromPeriod = new DateTime(date.Year, date.Month, date.Day).AddDays(-61);
                toPeriod = new DateTime(date.Year, date.Month, date.Day).AddSeconds(-1);
                break;

            case ConceptEvaluationMode.Last90Days:
                fromPeriod = new DateTime(date.Year, date.Month, date.Day).AddDays(-91);
                toPeriod = new DateTime(date.Year, date.Month, date.Day).AddSeconds(-1);
                break;

            case ConceptEvaluationMode.Historic:
                // Uses the same rolling shape as the day-based modes, reaching 366 days back.
                fromPeriod = new DateTime(date.Year, date.Month, date.Day).AddDays(-366);
                toPeriod = new DateTime(date.Year, date.Month, date.Day).AddSeconds(-1);
                break;

            default:
                // Null bounds reach GetSegmentedData, GetSegmentedDataCount and the function's
                // ComputeIgr as they are.
                fromPeriod = null;
                toPeriod = null;
                break;
        }
    }

    /// <summary>
    /// Turns a configured option string into a typed value for a function parameter. Null or
    /// whitespace input gives null for every type, and a DataType not listed falls out of the
    /// switch and also gives null.
    /// </summary>
    private static object ConvertToDataType(DataType dataType, string value) 
    {
        if (!string.IsNullOrWhiteSpace(value)) 
        {
            switch (dataType) 
            {
                case DataType.Binary:
                    // Binary options are never converted; they always yield null.
                    return null;

                case DataType.DateTime:
                    // Only the exact form yyyy-MM-dd is accepted, using a fresh
                    // DateTimeFormatInfo. "2023-07-31" parses, while "31/07/2023" gives null.
                    if (DateTime.TryParseExact(
                        value, 
                        "yyyy-MM-dd", 
                        new DateTimeFormatInfo(), 
                        DateTimeStyles.None, 
                        out var dt)) 
                        return dt;
                    return null;

                // The decimal separator is fixed to a dot whatever the current culture, so
                // "1234.56" gives 1234.56m. Unparsable text gives zero rather than null, unlike
                // the date case.
                case DataType.Money:
                    var numberFormat = new NumberFormatInfo {
                        NumberDecimalSeparator = ".",
                        NumberGroupSeparator = ""
                    };
                    if (decimal.TryParse(
                        value, 
                        NumberStyles.Number, 
                        numberFormat, 
                        out var de)) 
                        return de;
                    return Decimal.Zero;

                case DataType.Float:
                    // Uses the same dot-separator parsing as Money, and a failure gives 0d.
                    var doubleFormat = new NumberFormatInfo {
                        NumberDecimalSeparator = ".",
                        NumberGroupSeparator = ""
                    };
                    if (double.TryParse(
                        value, 
                        NumberStyles.Number, 
                        doubleFormat, 
                        out var db)) 
                        return db;
                    return 0d;

                case DataType.Int:
                    // The integer types parse with the current culture defaults. A failure,
                    // including overflow such as "300" for Byte, gives zero of the matching type,
                    // so the boxed type always fits the DataType.
                    if (int.TryParse(value, out var vi)) 
                        return vi;
                    return 0;

                case DataType.Short:
                    if (short.TryParse(value, out var vs)) 
                        return vs;
                    return (short)0;

                case DataType.Byte:
                    if (byte.TryParse(value, out var vb)) 
                        return vb;
                    return (byte)0;

                case DataType.Long:
                    if (long.TryParse(value, out var vl)) 
                        return vl;
                    return 0L;

                case DataType.Bool:
                    // True for "1", and for "T", "V" or "TRUE" in any letter case. Any other
                    // non-blank text, such as "0" or "yes", gives false, never null.
                    return "1".Equals(value) ||
                           "T".Equals(value, StringComparison.OrdinalIgnoreCase) ||
                           "V".Equals(value, StringComparison.OrdinalIgnoreCase) ||
                           "TRUE".Equals(value, StringComparison.OrdinalIgnoreCase);

                case DataType.Char:
                case DataType.String:
                case DataType.VarChar:
                case DataType.Guid:
                    // The text types and Guid are passed through as the original string without
                    // conversion.
                    return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Collects every failed rule into one ValidationException titled with the matrix name, and
    /// throws only if at least one rule failed. The thresholds must satisfy 0 ≤ RiskLevel1 ≤ 100,
    /// with each later level strictly greater and at most 100. So 20/40/60/80 passes, while
    /// 20/20/60/80 fails the RiskLevel2 rule.
    /// </summary>
    private void EnsureValidMatrixConfiguration(
      MatrixConfiguration matrix, 
      ConceptCollection concepts) 
    {
        var errors = new ValidationException(L(
          "MatrixConfiguration.Validation",
          matrix.Name));

        if (matrix.RiskLevel1 < 0 || matrix.RiskLevel1 > 100) 
            errors.Errors.Add(new ValidationException(L(
              "MatrixConfiguration.Validation.RiskLevel1")));

        if (matrix.RiskLevel2 <= matrix.RiskLevel1 || matrix.RiskLevel2 > 100) 
            errors.Errors.Add(new ValidationException(L(
              "MatrixConfiguration.Validation.RiskLevel2")));

        if (matrix.RiskLevel3 <= matrix.RiskLevel2 || matrix.RiskLevel3 > 100) 
            errors.Errors.Add(new ValidationException(L(
              "MatrixConfiguration.Validation.RiskLevel3")));

        if (matrix.RiskLevel4 <= matrix.RiskLevel3 || matrix.RiskLevel4 > 100) 
            errors.Errors.Add(new ValidationException(L(
              "MatrixConfiguration.Validation.RiskLevel4")));

        // The weights must total exactly 100, so that all concepts at level 5 sum to 100. For
        // example, weights 25 and 75 give 5*20*25/100 + 5*20*75/100 = 25 + 75.
        if (concepts.Sum(x => x.Weight) != 100) 
            errors.Errors.Add(new ValidationException(L(
              "MatrixConfiguration.Validation.InvalidConcepsWeight")));

        // The type must match exactly, so subclasses of RangeConcept are not checked by this loop.
        var rcs = concepts.Where(x => typeof(RangeConcept).Equals(x.GetType()));
        foreach (var rc in rcs) 
        {
            var rangedConcept = (RangeConcept)rc;
            // Each unordered pair of items is checked once, with j starting after i. Two items
            // fail when any bound of one equals any bound of the other. For example, [0,10] and
            // [10,20] fail, while [0,10] and [11,20] pass.
            for (int i = 0; i < rangedConcept.Items.Count; i++) 
            {
                var rangedItem = rangedConcept.Items[i];
                for (int j = i + 1; j < rangedConcept.Items.Count; j++) 
                {
                    var item = rangedConcept.Items[j];
                    // Every offending pair adds its own entry, so one concept can contribute
                    // several entries with the same message.
                    if (rangedItem.Minimum == item.Minimum ||
                        rangedItem.Minimum == item.Maximum ||
                        rangedItem.Maximum == item.Minimum ||
                        rangedItem.Maximum == item.Maximum) 
                        errors.Errors.Add(new ValidationException(L(
                          "MatrixConfiguration.Validation.Range.Invalid",
                          rc.Name)));
                }
            }
        }

        if (errors.Errors.Count > 0) 
            throw errors;
    }

    /// <summary>
    /// Dispatches on the runtime concept type. Only the function evaluator receives the person id
    /// and the database context. An unrecognised concept type throws, which aborts the whole entity
    /// evaluation.
    /// </summary>
    private RiskAssessmentConcept EvaluateConcept(
        MatrixConfiguration matrix, 
        Concept concept,
        long entityId,
        long personId, 
        ComplianceDbContext cntx) 
    {
        if (concept is DirectConcept dc) 
            return EvaluateConcept(matrix, dc, entityId);
        if (concept is FunctionConcept fc) 
            return EvaluateConcept(matrix, fc, entityId, personId, cntx);
        if (concept is ListConcept lc) 
            return EvaluateConcept(matrix, lc, entityId);
        if (concept is RangeConcept rc) 
            return EvaluateConcept(matrix, rc, entityId);
        throw new PeltafenComplianceException("Concept type " + concept.GetType().Name + " not supported.");
    }

    /// <summary>
    /// Treats the configured column as already holding a risk level, and keeps the highest valid
    /// level found in the period's records.
    /// </summary>
    private RiskAssessmentConcept EvaluateConcept(
      MatrixConfiguration matrix, 
      DirectConcept concept,
      long entityId) 
    {
        LogDebug($"{nameof(EvaluateConcept)} - Evaluating {nameof(DirectConcept)}: {concept.Index} - {concept.Name}");
        var service = GetCachedService(concept.InfoServiceName);
        // Counts the records first, so an entity with no records in the window gets the default
        // result without fetching any data.
        var rvc = GetSegmentedDataCount(service, concept.Mode, concept.DataSetName,
          matrix.TargetEntity == MatrixTargetEntity.Customer ? "CustomerId" : "SupplierId", entityId);
        if (rvc > 0) 
        {
            // Zero means no valid level has been seen yet; it is the starting value the
            // highest-level search compares against.
            int igr = 0;
            var regms = GetSegmentedData(
                service, concept.Mode, concept.DataSetName,
                matrix.TargetEntity == MatrixTargetEntity.Customer ? "CustomerId" : "SupplierId", entityId);
            string value = "";
            foreach (var record in regms.ToList()) 
            {
                // Values outside 1 to 5 are ignored. Only a strictly higher level replaces the
                // current one, so on a tie the first record's info text is kept.
                var rs = record.As<int>(concept.DataSetColumnName);
                if (rs >= 1 && rs <= 5 && rs > igr) 
                {
                    igr = rs;
                    // An optional companion column named "<column>.Info" is appended after " - ".
                    // If it is absent or null, nothing is appended.
                    value = record.HasColumn(concept.DataSetColumnName + ".Info") && 
                        record[concept.DataSetColumnName + ".Info"] != null ? 
                        " - " + Convert.ToString(record[concept.DataSetColumnName + ".Info"]) : "";
                }
                // 5 is the maximum level, so the remaining records cannot change the result.
                if (igr == 5) break;
            }
            // The contribution is level × 20 × weight / 100, so level 4 with weight 30 gives 24.
            // If no record held a valid level, the code falls through to the default result.
            if (igr >= 1 && igr <= 5) 
                return new RiskAssessmentConcept 
                {
                    TenantId = _tenantId,
                    Index = concept.Index,
                    Igr = igr,
                    Ponderacion = igr * 20 * concept.Weight / 100m,
                    ResultIsDefault = false,
                    EvaluatedValue = LocalizationManager.GetString("Globals", $"Lbl.RiskLevel.{igr}") + value,
                    Name = concept.Name.Ellipse(256),
                    Weight = concept.Weight,
                    DataSetColumnName = GetDataSetColumnName(concept),
                };
        }
        // The default result uses the concept's DefaultRiskLevel, sets ResultIsDefault to true and
        // leaves EvaluatedValue null. All four evaluators build it the same way, both when no
        // records exist and when no match is found.
        return new RiskAssessmentConcept 
        {
            TenantId = _tenantId,
            Index = concept.Index,
            Igr = concept.DefaultRiskLevel,
            Ponderacion = concept.DefaultRiskLevel * 20 * concept.Weight / 100m,
            ResultIsDefault = true,
            EvaluatedValue = null,
            Name = concept.Name.Ellipse(256),
            Weight = concept.Weight,
            DataSetColumnName = GetDataSetColumnName(concept),
        };
    }

    /// <summary>
    /// Computes the level by calling a registered concept function. The function gets the period,
    /// parameter values, range items and level-map options, and its values may come from the
    /// entity's first record in the period.
    /// </summary>
    private RiskAssessmentConcept EvaluateConcept(
        MatrixConfiguration matrix, 
        FunctionConcept concept,
        long entityId, 
        long personId, 
        ComplianceDbContext cntx) 
    {
        object val;
        IDataModel customer = null;
        var funcParams = new FunctionParameterCollection();
        LogDebug($"{nameof(EvaluateConcept)} - Evaluating {nameof(FunctionConcept)}: {concept.Index} - {concept.Name}");

        // Needs the function cache filled. An unknown function name throws and aborts the entity's
        // evaluation.
        var function = _conceptFunctions.FirstOrDefault(x => x.FunctionName == concept.FunctionName) ??
            throw new PeltafenComplianceException("Function: '" + concept.FunctionName + "' not found.");

        // Determine the period
        ComputePeriod(concept.Mode, out var fromPeriod, out var toPeriod);

        // Get the parameters for the function and get the service to provide the data 
        // in case we require them.
        // Functions without params does not connect to the segmented service.
        var funcParamsCollection = function.GetParameters(_tenantId, cntx);       
        // A null or empty parameter list means no segmented data is read and the function is
        // called with an empty collection.
        if (funcParamsCollection != null && funcParamsCollection.Length > 0) 
        {
            // Services are required for parameters not based on any options.
            if (funcParamsCollection.Any(x => !x.HasOptions)) 
            {
                var service = GetCachedService(concept.InfoServiceName);
                // Only the first record of the period is used. If there is none, customer stays
                // null and every data-bound value becomes null.
                customer = GetSegmentedData(
                    service, concept.Mode, concept.DataSetName,
                    matrix.TargetEntity == MatrixTargetEntity.Customer ? "CustomerId" : "SupplierId", entityId)
                        .ToList().FirstOrDefault();
            }
            // Function parameters are matched by name to the concept's configured parameters. A
            // parameter with no configured entry is left out of funcParams entirely.
            foreach (var param in funcParamsCollection) 
            {
                var valueParam = concept.Parameters.FirstOrDefault(x => x.Name == param.Name);
                if (valueParam != null) 
                {
                    // For a data-bound parameter, the configured Value names a column in the
                    // record. For an option parameter, Value is the literal, which is converted by
                    // ConvertToDataType.
                    if (!param.HasOptions)
                        val = customer != null && customer.HasColumn(valueParam.Value) ? 
                            customer[valueParam.Value] : null;
                    else 
                        val = ConvertToDataType(param.DataType, valueParam.Value);
                    funcParams.Add(new FunctionParameter 
                    {
                        Name = param.Name,
                        Value = val,
                        DataType = param.DataType
                    });
                }
            }
        }

        // A level outside 1 to 5 from the function, such as 0, leads to the default result below.
        var functionIgr = function.ComputeIgr(
                cntx,
                _tenantId, 
                personId, 
                fromPeriod, 
                toPeriod, 
                funcParams, 
                concept.RangeItems, 
                concept.IgrMapOptions);

        // The function's text is passed through Ellipse with a limit of 512, while names use 256.
        if (functionIgr.Igr >= 1 && functionIgr.Igr <= 5) 
            return new RiskAssessmentConcept 
            {
                TenantId = _tenantId,
                Index = concept.Index,
                Igr = functionIgr.Igr,
                Ponderacion = functionIgr.Igr * 20 * concept.Weight / 100m,
                ResultIsDefault = false,
                EvaluatedValue = functionIgr.EvaluatedValue.Ellipse(512),
                Name = concept.Name.Ellipse(256),
                Weight = concept.Weight,
                DataSetColumnName = GetDataSetColumnName(concept),
            };

        // This is the same default shape as in the other evaluators, used when the function's
        // level is out of range.
        return new RiskAssessmentConcept 
        {
            TenantId = _tenantId,
            Index = concept.Index,
            Igr = concept.DefaultRiskLevel,
            Ponderacion = concept.DefaultRiskLevel * 20 * concept.Weight / 100m,
            ResultIsDefault = true,
            EvaluatedValue = null,
            Name = concept.Name.Ellipse(256),
            Weight = concept.Weight,
            DataSetColumnName = GetDataSetColumnName(concept),
        };
    }

    /// <summary>
    /// Maps the column's text to a configured list item and keeps the highest item level found
    /// across the period's records.
    /// </summary>
    private RiskAssessmentConcept EvaluateConcept(
        MatrixConfiguration matrix, 
        ListConcept concept,
        long entityId) 
    {
        LogDebug($"{nameof(EvaluateConcept)} - Evaluating {nameof(ListConcept)}: {concept.Index} - {concept.Name}");
        var service = GetCachedService(concept.InfoServiceName);
        var rvc = GetSegmentedDataCount(service, concept.Mode, concept.DataSetName,
          matrix.TargetEntity == MatrixTargetEntity.Customer ? "CustomerId" : "SupplierId", entityId);
        if (rvc > 0) 
        {
            int igr = 0;
            var regms = GetSegmentedData(
                service, concept.Mode, concept.DataSetName,
                matrix.TargetEntity == MatrixTargetEntity.Customer ? "CustomerId" : "SupplierId", entityId);
            string val = null;
            foreach (var record in regms.ToList()) 
            {
                // Stops at the first record missing the column, leaving whatever level was found
                // before it.
                if (!record.HasColumn(concept.DataSetColumnName)) break;
                var value = Convert.ToString(record[concept.DataSetColumnName]);
                // Takes the first item whose Value equals the text ignoring case, so "high"
                // matches an item "HIGH". Unmatched text leaves the level unchanged.
                var item = concept.Items.FirstOrDefault(x => string.Equals(x.Value, value, StringComparison.OrdinalIgnoreCase));
                if (item != null && item.RiskLevel > igr) 
                {
                    igr = item.RiskLevel;
                    // The displayed value comes from "<column>.Description" when that column
                    // exists, and otherwise from the raw text.
                    val = record.HasColumn(concept.DataSetColumnName + ".Description") ?
                        Convert.ToString(record[concept.DataSetColumnName + ".Description"]) : value;
                }
                if (igr == 5) break;
            }
            if (igr >= 1 && igr <= 5) 
                return new RiskAssessmentConcept 
                {
                    TenantId = _tenantId,
                    Index = concept.Index,
                    Igr = igr,
                    Ponderacion = igr * 20 * concept.Weight / 100m,
                    ResultIsDefault = false,
                    EvaluatedValue = val,
                    Name = concept.Name.Ellipse(256),
                    Weight = concept.Weight,
                    DataSetColumnName = GetDataSetColumnName(concept),
                };
        }
        return new RiskAssessmentConcept 
        {
            TenantId = _tenantId,
            Index = concept.Index,
            Igr = concept.DefaultRiskLevel,
            Ponderacion = concept.DefaultRiskLevel * 20 * concept.Weight / 100m,
            ResultIsDefault = true,
            EvaluatedValue = null,
            Name = concept.Name.Ellipse(256),
            Weight = concept.Weight,
            DataSetColumnName = GetDataSetColumnName(concept),
        };
    }

    /// <summary>
    /// Reads the column as a decimal and finds the configured range item containing it, keeping the
    /// highest level found across records.
    /// </summary>
    private RiskAssessmentConcept EvaluateConcept(
      MatrixConfiguration matrix, 
      RangeConcept concept,
      long entityId) 
    {
        decimal val;
        // Builds a two-decimal display format with separators from "Globals". With group "," and
        // decimal ".", a value of 1234.5 is shown as "1,234.50".
        var df = new NumberFormatInfo {
            NumberDecimalDigits = 2,
            NumberGroupSeparator = LocalizationManager.GetString("Globals", "Fmt.NumberGroupSeparator"),
            NumberDecimalSeparator = LocalizationManager.GetString("Globals", "Fmt.NumberDecimalSeparator")
        };
        LogDebug($"{nameof(EvaluateConcept)} - Evaluating {nameof(RangeConcept)}: {concept.Index} - {concept.Name}");
        var service = GetCachedService(concept.InfoServiceName);
        var rvc = GetSegmentedDataCount(service, concept.Mode, concept.DataSetName,
          matrix.TargetEntity == MatrixTargetEntity.Customer ? "CustomerId" : "SupplierId", entityId);
        if (rvc > 0) 
        {
            int igr = 0;
            var regms = GetSegmentedData(
                service, concept.Mode, concept.DataSetName,
                matrix.TargetEntity == MatrixTargetEntity.Customer ? "CustomerId" : "SupplierId", entityId);
            string value = null;
            foreach (var record in regms.ToList()) 
            {
                // As in the list evaluator, a record without the column ends the scan.
                if (!record.HasColumn(concept.DataSetColumnName)) break;
                val = record.As<decimal>(concept.DataSetColumnName);
                // Both bounds are inclusive. When more than one item contains the value, the first
                // item in list order is used.
                var item = concept.Items.FirstOrDefault(x => val >= x.Minimum && val <= x.Maximum);
                if (item != null && item.RiskLevel > igr) 
                {
                    igr = item.RiskLevel;
                    // The displayed value is the one that produced the current highest level.
                    value = val.ToString("N", df);
                }
                if (igr == 5) break;
            }
            if (igr >= 1 && igr <= 5) 
                return new RiskAssessmentConcept 
                {
                    TenantId = _tenantId,
                    Index = concept.Index,
                    Igr = igr,
                    Ponderacion = igr * 20 * concept.Weight / 100m,
                    ResultIsDefault = false,
                    EvaluatedValue = value,
                    Name = concept.Name.Ellipse(256),
                    Weight = concept.Weight,
                    DataSetColumnName = GetDataSetColumnName(concept),
                };
        }
        return new RiskAssessmentConcept 
        {
            TenantId = _tenantId,
            Index = concept.Index,
            Igr = concept.DefaultRiskLevel,
            Ponderacion = concept.DefaultRiskLevel * 20 * concept.Weight / 100m,
            ResultIsDefault = true,
            EvaluatedValue = null,
            Name = concept.Name.Ellipse(256),
            Weight = concept.Weight,
            DataSetColumnName = GetDataSetColumnName(concept),
        };
    }

    /// <summary>
    /// Builds an unsaved assessment for one customer, or returns null when the customer was already
    /// done in this batch or, if requested, when the result matches the latest stored assessment.
    /// </summary>
    private RiskAssessment EvaluateCustomerRisk(
      ComplianceDbContext cntx,
      MatrixConfiguration matrix, 
      ConceptCollection concepts,
      long customerId, bool dropIfEqualsToPrevious) 
    {
        LogInfo($"{nameof(EvaluateCustomerRisk)} - START");
        try 
        {
            var customer = GetCustomer(cntx, customerId);
            LogDebug($"{nameof(EvaluateCustomerRisk)} - Getting previous evaluation...");
            // The latest assessment is the one with no NextAssessmentId for this customer, matrix
            // and tenant. It is read without change tracking.
            var prev = cntx.RiskAssessment
                    .AsNoTracking()
                    .FirstOrDefault(x => 
                        x.NextAssessmentId == null && 
                        x.CustomerId == customer.Id && 
                        x.MatrixId == matrix.Id && 
                        x.TenantId == _tenantId);
            // Finding the same execution id means this run already produced the latest assessment,
            // so rerunning a batch skips the entity.
            if (prev != null && _executionId.Equals(prev.BatchExecutionId)) 
            {
                LogInfo($"{nameof(EvaluateCustomerRisk)} - Skippig customer: {customer.Id}, already evaluated.");
                return null;
            }
            // Concepts are loaded only when a comparison will happen, and ordered by Index for the
            // positional comparison.
            if (prev != null && dropIfEqualsToPrevious) 
            {
                prev.Concepts = cntx.RiskAssessmentConcept.AsNoTracking()
                    .Where(x => x.AssessmentId == prev.Id)
                    .OrderBy(x => x.Index)
                    .ToList();
            }
            LogDebug($"{nameof(EvaluateCustomerRisk)} - Evaluating customer: {customer.Id}.");

            // Links the untracked previous assessment and copies the matrix thresholds, so the
            // record keeps the levels it was scored with.
            var assessment = new RiskAssessment
            {
                PrevAssessment = prev,
                TenantId = _tenantId,
                PersonId = customer.PersonId,
                CustomerId = customer.Id,
                SupplierId = null,
                MatrixId = matrix.Id,
                RiskLevel1 = matrix.RiskLevel1,
                RiskLevel2 = matrix.RiskLevel2,
                RiskLevel3 = matrix.RiskLevel3,
                RiskLevel4 = matrix.RiskLevel4,
                BatchExecutionId = _executionId
            };

            // Concepts are evaluated in matrix order, and each evaluation may query services or
            // call functions.
            var concepts_ = new List<RiskAssessmentConcept>(concepts.Count);
            foreach (var concept in concepts) 
                concepts_.Add(EvaluateConcept(matrix, concept, customer.Id, customer.PersonId, cntx));
            // For example, weights 50/30/20 at levels 2/4/5 give 20 + 24 + 20 = 64, which
            // thresholds 20/40/60/80 turn into level 4.
            assessment.PonderacionTotal = concepts_.Sum(x => x.Ponderacion);
            assessment.Igr = ComputeIgr(assessment);
            assessment.Concepts = concepts_;

            // Null is returned for an unchanged result as well as for a skipped entity, so callers
            // cannot tell the two apart.
            if (dropIfEqualsToPrevious && CompareAssessments(prev, assessment)) 
                return null;

            return assessment;
        } 
        finally 
        {
            // END is logged in finally, so it also appears when an exception is thrown.
            LogInfo($"{nameof(EvaluateCustomerRisk)} - END");
        }
    }

    /// <summary>
    /// Mirrors the customer evaluator, but looks up a supplier, filters the previous assessment by
    /// SupplierId and sets SupplierId instead of CustomerId.
    /// </summary>
    private RiskAssessment EvaluateSupplierRisk(
      ComplianceDbContext cntx,
      MatrixConfiguration matrix, 
      ConceptCollection concepts,
      long supplierId, bool dropIfEqualsToPrevious) 
    {
        LogInfo($"{nameof(EvaluateSupplierRisk)} - START");
        try 
        {
            var supplier = GetSupplier(cntx, supplierId);
            LogDebug($"{nameof(EvaluateSupplierRisk)} - Getting previous evaluation...");
            var prev = cntx.RiskAssessment
                    .AsNoTracking()
                    .FirstOrDefault(x => 
                        x.NextAssessmentId == null && 
                        x.SupplierId == supplier.Id && 
                        x.MatrixId == matrix.Id && x.TenantId == _tenantId);
            if (prev != null && _executionId.Equals(prev.BatchExecutionId)) 
            {
                LogInfo($"{nameof(EvaluateSupplierRisk)} - Skippig supplier: {supplier.Id}, already evaluated.");
                return null;
            }
            if (prev != null && dropIfEqualsToPrevious) 
            {
                prev.Concepts = cntx.RiskAssessmentConcept.AsNoTracking()
                    .Where(x => x.AssessmentId == prev.Id)
                    .OrderBy(x => x.Index)
                    .ToList();
            }
            LogDebug($"{nameof(EvaluateSupplierRisk)} - Evaluating supplier: {supplier.Id}.");

            var assessment = new RiskAssessment
            {
                PrevAssessment = prev,
                TenantId = _tenantId,
                PersonId = supplier.PersonId,
                CustomerId = null,
                SupplierId = supplier.Id,
                MatrixId = matrix.Id,
                RiskLevel1 = matrix.RiskLevel1,
                RiskLevel2 = matrix.RiskLevel2,
                RiskLevel3 = matrix.RiskLevel3,
                RiskLevel4 = matrix.RiskLevel4,
                BatchExecutionId = _executionId
            };

            var concepts_ = new List<RiskAssessmentConcept>(concepts.Count);
            LogDebug($"{nameof(EvaluateSupplierRisk)} - Evaluating concepts.");
            foreach (var concept in concepts) 
                concepts_.Add(EvaluateConcept(matrix, concept, supplier.Id, supplier.PersonId, cntx));
            assessment.PonderacionTotal = concepts_.Sum(x => x.Ponderacion);
            assessment.Igr = ComputeIgr(assessment);
            assessment.Concepts = concepts_;

            if (dropIfEqualsToPrevious && CompareAssessments(prev, assessment)) 
                return null;

            return assessment;
        } 
        finally 
        {
            LogInfo($"{nameof(EvaluateSupplierRisk)} - END");
        }
    }

    /// <summary>
    /// The public entry point. It returns a new, unsaved RiskAssessment, or null when the entity
    /// was skipped or unchanged. Bad arguments throw before any cache or logging work.
    /// </summary>
    public RiskAssessment ExecuteRiskEvaluation(
      ComplianceDbContext cntx,
      MatrixConfiguration matrix, 
      long entityId, 
      bool dropIfEqualsToPrevious = false) 
    {
        if (cntx == null) throw new ArgumentNullException(nameof(cntx));
        if (matrix == null) throw new ArgumentNullException(nameof(matrix));
        if (entityId <= 0) throw new ArgumentOutOfRangeException(nameof(entityId), "Argument entityId out of range.");

        // This label appears only as the source of the unsupported-target exception.
        string src = GetType().FullName + ".ExecuteRiskEvaluationAsync";

        // Has to run before any concept evaluation, because GetCachedService and the function
        // lookup rely on the filled caches.
        CacheServicesAndFunctions();
        LogInfo($"{nameof(ExecuteRiskEvaluation)} - START");
        LogInfo($"{nameof(ExecuteRiskEvaluation)} - Executing risk evaluation for entity: {entityId} using matrix: '{matrix.Name}'.");

        try 
        {
            // The concepts are deserialized on every call and validated before the entity is read,
            // so an invalid matrix fails without any entity queries.
            var concepts = matrix.SerializedConcepts.DeserializeConceptCollection();
            EnsureValidMatrixConfiguration(matrix, concepts);

            if (matrix.TargetEntity == MatrixTargetEntity.Customer) 
                return EvaluateCustomerRisk(cntx, matrix, concepts, entityId, dropIfEqualsToPrevious);
            else
            if (matrix.TargetEntity == MatrixTargetEntity.Supplier) 
                return EvaluateSupplierRisk(cntx, matrix, concepts, entityId, dropIfEqualsToPrevious);
            else 
                throw new PeltafenComplianceException(
                    $"Target entity {matrix.TargetEntity} not supported.", src);
        } 
        catch (Exception exc) 
        {
            // Domain exceptions are rethrown with throw, which keeps their stack. Any other
            // exception is wrapped with its message and kept as the inner exception. Either way
            // the error is logged once.
            var err = exc as PeltafenComplianceException;
            if (err != null) 
            {
                LogError($"{nameof(ExecuteRiskEvaluation)} - Error: {err}");
                throw;
            }
            err = new PeltafenComplianceException(exc.Message, GetType().FullName + ".EvaluateRiskUsingMatrixAsync", exc);
            LogError($"{nameof(ExecuteRiskEvaluation)} - Error: {err}");
            throw err;
        }
        finally 
        {
            LogInfo($"{nameof(ExecuteRiskEvaluation)} - END");
        }
    }

    /// <summary>
    /// Returns the first cached service with the exact name. It throws a plain Exception before
    /// caching and a domain exception for an unknown name.
    /// </summary>
    private ISegmentedInfoService GetCachedService(string serviceName) 
    {
        if (_segmentedInfoServices == null)
            throw new Exception("Services must be cached before getting one.");
        return _segmentedInfoServices.FirstOrDefault(x => x.ServiceName == serviceName) ??
            throw new PeltafenComplianceException("Segmented service " + serviceName + " not found.");
    }

    /// <summary>
    /// Reads the customer without tracking, and throws separate messages for a missing customer and
    /// for one belonging to another tenant.
    /// </summary>
    private People.Customers.Customer GetCustomer(
      ComplianceDbContext cntx, long customerId) 
    {
        string src = GetType().FullName + ".GetCustomerAsync";
        var customer = cntx.Customers.AsNoTracking()
            .FirstOrDefault(x => x.Id == customerId);
        if (customer == null) 
            throw new PeltafenComplianceException($"A customer with Id = {customerId} was not found.", src);
        if (customer.TenantId != _tenantId) 
            throw new PeltafenComplianceException("Customer tenant missmatch.", src);
        return customer;
    }

    /// <summary>
    /// Chooses the display label stored on each concept result: the function's DisplayName, then
    /// the data-set column's Name, and finally the concept name.
    /// </summary>
    private string GetDataSetColumnName(Concept concept) 
    {
        if (concept is FunctionConcept fc) 
        {
            var f = _conceptFunctions?.FirstOrDefault(x => x.FunctionName == fc.FunctionName);
            if (f != null)
                return f.DisplayName;
        }
        // Requires all three names to be present and the service's data sets to be cached under
        // the concept's service name.
        if (concept.InfoServiceName.IsPresent() && 
            concept.DataSetName.IsPresent() && 
            concept.DataSetColumnName.IsPresent() &&
            _dataSets.ContainsKey(concept.InfoServiceName)) 
        {
            var ds = _dataSets[concept.InfoServiceName].FirstOrDefault(x => x.Name == concept.DataSetName);
            if (ds != null) 
            {
                // Matches ColumnName exactly, but returns the column's Name, trimmed by Ellipse to
                // 256.
                var column = ds.Columns.FirstOrDefault(x => x.ColumnName == concept.DataSetColumnName);
                if (column != null)
                    return column.Name.Ellipse(256);
            }
        }
        return concept.Name.Ellipse(256);
    }

    /// <summary>
    /// Loads a matrix by id without tracking and rejects a missing matrix or one from another
    /// tenant. It does not need the caches.
    /// </summary>
    public async Task<MatrixConfiguration> GetMatrixConfigurationAsync(
      ComplianceDbContext cntx, long matrixId) 
    {
        if (matrixId <= 0) throw new ArgumentOutOfRangeException(nameof(matrixId), "Argument matrixId out of range.");
        string src = GetType().FullName + ".GetMatrixConfigurationAsync";

        var matrix = await cntx.MatrixConfiguration.AsNoTracking().FirstOrDefaultAsync(x => x.Id == matrixId);
        if (matrix == null) 
            throw new PeltafenComplianceException($"A risk matrix with Id = {matrixId} was not found.", src);
        if (matrix.TenantId != _tenantId) 
            throw new PeltafenComplianceException("Risk matrix tenant missmatch.", src);
        return matrix;
    }

    /// <summary>
    /// Computes the window from the mode and asks the service for records. The id column is
    /// "CustomerId" or "SupplierId", depending on the matrix target. Callers call ToList before
    /// iterating.
    /// </summary>
    private IEnumerable<IDataModel> GetSegmentedData(
        ISegmentedInfoService service,
        ConceptEvaluationMode mode, 
        string dataSetName,
        string entityIdKind, 
        long entityId) 
    {
        ComputePeriod(mode, out var fromPeriod, out var toPeriod);
        var regms = service.GetRiskAssessmentSegmentedData(
                _tenantId,
                dataSetName,
                entityIdKind,
                entityId,
                fromPeriod,
                toPeriod);
        return regms;
    }

    /// <summary>
    /// Takes the same arguments as GetSegmentedData, so the count and the later fetch use the same
    /// data set and id column. The window is computed separately in each.
    /// </summary>
    private int GetSegmentedDataCount(
        ISegmentedInfoService service, 
        ConceptEvaluationMode mode,  
        string dataSetName, 
        string entityIdKind, 
        long entityId) 
    {
        ComputePeriod(mode, out var fromPeriod, out var toPeriod);
        return service.GetRiskAssessmentSegmentedDataCount(
                _tenantId,
                dataSetName,
                entityIdKind,
                entityId,
                fromPeriod,
                toPeriod);
    }

    /// <summary>
    /// Reads the supplier without tracking, and throws separate messages for a missing supplier and
    /// for one belonging to another tenant.
    /// </summary>
    private People.Suppliers.Supplier GetSupplier(
      ComplianceDbContext cntx, long supplierId) 
    {
        string src = GetType().FullName + ".GetSupplierAsync";
        var supplier = cntx.Suppliers.AsNoTracking().FirstOrDefault(x => x.Id == supplierId);
        if (supplier == null) 
            throw new PeltafenComplianceException(
                $"A supplier with Id = {supplierId} was not found.", src);
        if (supplier.TenantId != _tenantId) 
            throw new PeltafenComplianceException("Supplier tenant missmatch.", src);
        return supplier;
    }

    /// <summary>
    /// Every line is prefixed with the tenant right-aligned in 5 characters and the execution id
    /// left-aligned in 50, so log columns line up across runs.
    /// </summary>
    private void LogDebug(string message) => 
        Logger.Debug($"[{_tenantId,5}][{_executionId,-50}] - {message}");
    private void LogError(string message) => 
        Logger.Error($"[{_tenantId,5}][{_executionId,-50}] - {message}");
    private void LogInfo(string message) => 
        Logger.Info($"[{_tenantId,5}][{_executionId,-50}] - {message}");

    /// <summary>
    /// Validates a matrix without evaluating any entity. It throws ArgumentNullException for null
    /// and a ValidationException listing every failed rule, and needs no cached services.
    /// </summary>
    public void ValidateMatrixConfiguration(MatrixConfiguration matrix) 
    {
        if (matrix == null) 
            throw new ArgumentNullException(nameof(matrix));
        EnsureValidMatrixConfiguration(matrix, matrix.SerializedConcepts.DeserializeConceptCollection());
    }

    #region * IDisposable *

    /// <summary>
    /// Releases every resolved service and function back to the container, in reverse order of
    /// resolution. Caches that were never filled are skipped.
    /// </summary>
    public void Dispose() 
    {
        if (_segmentedInfoServices != null)
            for (int i = _segmentedInfoServices.Length-1; i >= 0; i--)
                IocManager.Instance.Release(_segmentedInfoServices[i]);

        if (_conceptFunctions != null)
            for (int i = _conceptFunctions.Length-1; i >= 0; i--)
                IocManager.Instance.Release(_conceptFunctions[i]);

        GC.SuppressFinalize(this);
    }

    #endregion * IDisposable *
}
