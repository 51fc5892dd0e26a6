/*
 * Maps a person's latest LDI evaluation, for one chosen source kind, to one of six named outcomes
 * and returns the risk level configured for that outcome. ComputeIgr finds the evaluation either
 * through the person's control record for a given batch control or as the newest evaluation in the
 * period. It then checks outcomes in a fixed order and returns the first one that has a configured
 * option. GetParameters declares the two inputs, GetParameterOptions fills their drop-downs from
 * per-instance caches, and GetIgrMapOptions lists the six outcome names that ComputeIgr looks up.
 */
using Abp.Linq.Extensions;
using Abp.UI.Inputs;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule;
using Peltafen.Compliance.LdiModule.Batch;
using Peltafen.Compliance.RiskMatrix;
using Peltafen.Compliance.RiskMatrix.Functions;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Abp;
using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace Peltafen.Compliance.LdiModule
{
    public class LdiEvaluationStatusRiskMatrixConceptFunction : ComplianceDomainServiceBase, IRiskMatrixConceptFunction
    {
        private const string SourceKindParam = "SourceKind";
        private const string BatchControlParam = "BatchControl";

        private const string NotEvaluatedMapping = "NotEvaluated";

        private const string SystemNegativeMapping = "SystemNegative";

        private const string SystemPositiveMapping = "SystemPositive";

        private const string SystemPossibleMapping = "SystemPossible";

        private const string EvaluatedNegativeMapping = "EvaluatedNegative";

        private const string EvaluatedPositiveMapping = "EvaluatedPositive";
        /// <summary>
        /// Lazily filled caches for the parameter drop-downs; null means not loaded yet.
        /// </summary>
        private NameValue[] _sourceKindParameterOptions;
        private NameValue[] _batchControlConfigParameterOptions;
        /// <summary>
        /// Tenant the cached batch list belongs to, compared on each call to decide whether to
        /// reload.
        /// </summary>
        private int? _batchControlConfigTenantId;

        public LdiEvaluationStatusRiskMatrixConceptFunction()
        {
            LocalizationSourceName = "Ldi";

            _sourceKindParameterOptions = null;
            _batchControlConfigParameterOptions = null;
        }

        public string FunctionName => "LdiEvaluationStatusRiskMatrixConceptFunction";

        public string DisplayName => L("LdiEvaluationStatusRiskMatrixConceptFunction.DisplayName");
        public string Description => L("LdiEvaluationStatusRiskMatrixConceptFunction.Description");

        public IgrMapMode IgrMapMode => IgrMapMode.Unique;

        public ComputationResult ComputeIgr(ComplianceDbContext cntx, int tenantId, long personId, DateTime? fromPeriod, DateTime? toPeriod, FunctionParameterCollection parameters, RangeConceptItemCollection rangeItems, FunctionConceptIgrMapOptionCollection igrMapOptions)
        {
            ThrowHelper.EnsureTenantId(tenantId);

            if (cntx == null) throw new ArgumentNullException(nameof(cntx));
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            if (igrMapOptions == null) throw new ArgumentNullException(nameof(igrMapOptions));

            // Unlike the information service, a person id of zero passes this check.
            if (personId < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(personId));
            }

            Evaluation lastEvaluation = null;
            FunctionConceptIgrMapOption value;

            // Parameters are matched by name; if SourceKind is missing, null or not an integer,
            // every lookup is skipped and the fallback result is returned.
            var sourceKindParameter = parameters.FirstOrDefault(x => x.Name == SourceKindParam);
            var controlParameter = parameters.FirstOrDefault(x => x.Name == BatchControlParam);

            if (sourceKindParameter != null && sourceKindParameter.Value != null && int.TryParse(Convert.ToString(sourceKindParameter.Value), out int sourceKindId))
            {
                // A missing BatchControl value becomes "0", and a non-numeric one fails to parse,
                // so both fall back to the newest-evaluation branch.
                if (long.TryParse(Convert.ToString(controlParameter?.Value ?? "0"), out long batchControlId) && batchControlId > 0)
                {
                    // The period filter applies only when both bounds are given, and it tests the
                    // record's LastCheckedOnUtc.
                    var pcr = cntx.PersonControlRecords
                        .AsNoTracking()
                        .Where(x => x.ControlId == batchControlId && x.PersonId == personId)
                        .WhereIf(fromPeriod.HasValue && toPeriod.HasValue, x => x.LastCheckedOnUtc >= fromPeriod && x.LastCheckedOnUtc <= toPeriod)
                        .FirstOrDefault();

                    if (pcr != null)
                    {
                        // Matches are included because the classification below inspects them.
                        lastEvaluation = cntx.Evaluations
                            .AsNoTracking()
                            .Include(p => p.Matches)
                                .FirstOrDefault(x => x.Id == pcr.LastEvaluationId);
                    }
                }
                else
                {
                    // Without a batch control, the newest evaluation of the person in this tenant
                    // is used, and the period here is tested on CreatedOnUtc.
                    lastEvaluation = cntx.Evaluations
                            .AsNoTracking()
                            .Include(p => p.Matches)
                                .Where(x => x.PersonId == personId && x.TenantId == tenantId)
                                .WhereIf(fromPeriod.HasValue && toPeriod.HasValue, x => x.CreatedOnUtc >= fromPeriod && x.CreatedOnUtc <= toPeriod)
                                .OrderByDescending(x => x.CreatedOnUtc)
                                    .FirstOrDefault();
                }
                

                // Each outcome returns only if an option with that name is configured. In this
                // branch and the error branch a missing option leads to the fallback, while in the
                // last branch the later checks still run.
                if (lastEvaluation == null)
                {
                    value = igrMapOptions.FirstOrDefault(x => x.Name == NotEvaluatedMapping);

                    if (value != null)
                    {
                        return new ComputationResult(value.RiskLevel, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.NotEvaluated"));
                    }
                }
                else if (lastEvaluation.SystemResult == MatchResult.Error || lastEvaluation.MatchCount == 0)
                {
                    value = igrMapOptions.FirstOrDefault(x => x.Name == SystemNegativeMapping);

                    if (value != null)
                    {
                        return new ComputationResult(value.RiskLevel, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.SystemNegative"));
                    }
                }
                else
                {
                    // A single match of the chosen kind marked No is enough for EvaluatedPositive
                    // and takes precedence over all later checks.
                    if (lastEvaluation.Matches.Any(x => x.EvaluationResult == EvaluationResultType.No && x.SourceKindId == sourceKindId))
                    {
                        value = igrMapOptions.FirstOrDefault(x => x.Name == EvaluatedPositiveMapping);

                        if (value != null)
                        {
                            return new ComputationResult(value.RiskLevel, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.EvaluatedPositive"));
                        }
                    }

                    // Every match in the chosen kind must be analyst-cleared; matches from other
                    // kinds are ignored, and the chosen kind must have at least one match.
                    if (lastEvaluation.Matches.Any(x => x.SourceKindId == sourceKindId) && lastEvaluation.Matches.Where(x => x.SourceKindId == sourceKindId).All(x => x.EvaluationResult == EvaluationResultType.Si))
                    {
                        value = igrMapOptions.FirstOrDefault(x => x.Name == EvaluatedNegativeMapping);

                        if (value != null)
                        {
                            return new ComputationResult(value.RiskLevel, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.EvaluatedNegative"));
                        }
                    }

                    // Reached when the kind has matches that are not all Si and none are No, or
                    // when the earlier options are absent. For example, with two matches of the
                    // chosen kind, one Si and one neither Si nor No, of which one is a document
                    // match, the result is SystemPositive.
                    if (lastEvaluation.Matches.Any(x => x.SourceKindId == sourceKindId))
                    {
                        if (lastEvaluation.Matches.Any(x => x.SourceKindId == sourceKindId && x.IsDocumentMatch))
                        {
                            value = igrMapOptions.FirstOrDefault(x => x.Name == SystemPositiveMapping);

                            if (value != null)
                            {
                                return new ComputationResult(value.RiskLevel, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.SystemPositive"));
                            }
                        }
                        else
                        {
                            value = igrMapOptions.FirstOrDefault(x => x.Name == SystemPossibleMapping);

                            if (value != null)
                            {
                                return new ComputationResult(value.RiskLevel, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.SystemPossible"));
                            }
                        }
                    }
                    else
                    {
                        // The evaluation has matches, but none of them belong to the chosen kind.
                        value = igrMapOptions.FirstOrDefault(x => x.Name == SystemNegativeMapping);

                        if (value != null)
                        {
                            return new ComputationResult(value.RiskLevel, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.SystemNegative"));
                        }
                    }
                }
            }

            // The fallback carries risk level 0 and no label.
            return new ComputationResult(0, null);
        }

        /// <summary>
        /// The names must match the constants that ComputeIgr searches for in igrMapOptions;
        /// tenantId is not used.
        /// </summary>
        public FunctionIgrMapOptionDescriptor[] GetIgrMapOptions(int? tenantId)
        {
            return new[] {
                new FunctionIgrMapOptionDescriptor(NotEvaluatedMapping, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.NotEvaluated")),
                new FunctionIgrMapOptionDescriptor(SystemNegativeMapping, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.SystemNegative")),
                new FunctionIgrMapOptionDescriptor(SystemPositiveMapping, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.SystemPositive")),
                new FunctionIgrMapOptionDescriptor(SystemPossibleMapping, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.SystemPossible")),
                new FunctionIgrMapOptionDescriptor(EvaluatedNegativeMapping, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.EvaluatedNegative")),
                new FunctionIgrMapOptionDescriptor(EvaluatedPositiveMapping, L("LdiEvaluationStatusRiskMatrixConceptFunction.Mapping.EvaluatedPositive"))
            };
        }

        /// <summary>
        /// Results are cached per instance after the first call, so changes in source kinds or
        /// batch controls are not seen by an instance already loaded; the batch list is cached for
        /// one tenantId at a time and read again when a call comes for another tenant.
        /// </summary>
        public NameValue[] GetParameterOptions(int? tenantId, ComplianceDbContext cntx, string parameterName, NameValue[] parameters)
        {
            if (SourceKindParam.Equals(parameterName))
            {
                if (_sourceKindParameterOptions == null)
                {
                    // These three codes are never offered. The list ignores tenantId, so one cache
                    // serves all tenants.
                    string[] excludeKinds = new string[] { "JGJ", "JUD", "NOT" };
                    var kinds = cntx.HostSourceKinds.AsNoTracking().Where(x => !excludeKinds.Any(ex => ex == x.Code)).OrderBy(x => x.Legend).ToArray();
                    // Option values are ids written as strings, which ComputeIgr parses back with
                    // int.TryParse.
                    _sourceKindParameterOptions = kinds.Select(x => new NameValue(x.Legend, Convert.ToString(x.Id))).ToArray();
                }

                return _sourceKindParameterOptions;
            }
            else if (BatchControlParam.Equals(parameterName))
            {
                if (_batchControlConfigParameterOptions == null || _batchControlConfigTenantId != tenantId)
                {
                    // Only the tenant's non-deleted configs are listed; their ids are parsed back
                    // as long in ComputeIgr.
                    var controlConfigs = cntx.BatchControlConfigs.AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToArray();
                    _batchControlConfigParameterOptions = controlConfigs.Select(x => new NameValue(x.Name, Convert.ToString(x.Id))).ToArray();
                    _batchControlConfigTenantId = tenantId;
                }
                return _batchControlConfigParameterOptions;
            }

            // Unknown parameter names get an empty list rather than null.
            return Array.Empty<NameValue>();
        }

        /// <summary>
        /// SourceKind is required because ComputeIgr does nothing without it, and BatchControl is
        /// optional because a missing value selects the newest-evaluation lookup.
        /// </summary>
        public FunctionParameterDescriptor[] GetParameters(int? tenantId, ComplianceDbContext cntx)
        {
            return new[] {
                new FunctionParameterDescriptor
                {
                    DisplayName = L("LdiEvaluationStatusRiskMatrixConceptFunction.Param.SourceKind"),
                    Name= SourceKindParam,
                    DataType= DataType.DropDownList,
                    Required=true,
                    HasOptions = true
                },
                new FunctionParameterDescriptor
                {
                    DisplayName = L("LdiEvaluationStatusRiskMatrixConceptFunction.Param.BatchControlConfig"),
                    Name= BatchControlParam,
                    DataType= DataType.String,
                    Required=false,
                    HasOptions = true
                }
            };
        }
    }
}
