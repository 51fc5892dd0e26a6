/*
 * Runs one batch screening execution for a tenant. It validates the job arguments and loads the
 * batch control configuration, search settings, segment and optional alert workflow, then creates
 * or resumes a BatchControlRecord keyed by execution id. Segment rows not yet stamped with this
 * execution id are processed in parallel. For each person, Evaluate either records a skip or
 * searches the sources, stores an Evaluation chained to the previous one, and may raise an alert.
 * Shared counters change through Interlocked and are written back at the end, and each exception
 * type maps to a final state, status and notification.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Localization;
using Abp.Logging;
using Abp.Notifications;
using Abp.ObjectMapping;
using Abp.Timing;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Diagnostics;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.LdiModule.Alerts;
using Peltafen.Compliance.LdiModule.Api;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.Localization;
using Peltafen.Compliance.SettingsModels;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.LdiModule.Batch
{
    /// <summary>
    /// Per-run state lives in instance fields. ProcessArgumentsAndLoadConfigurationAsync sets the
    /// configuration fields once, and the parallel workers in ExecuteAsync only read them
    /// afterwards. Workers change the counters only through Interlocked. The constructor zeroes the
    /// counters. ExecuteAsync re-seeds the three totals from the batch record, and the loader
    /// re-seeds _evaluationCount only when a monthly limit is configured. ExecuteAsync must
    /// therefore run the loader before anything that reads these fields.
    /// </summary>
    public class BatchEvaluationAsyncBackgroundJob : AgentAsyncBackgroundJobBase<JobArgs>, ITransientDependency
    {
        private const string typeName = "Peltafen.Compliance.Ldi.Application.BatchEvaluationAsyncBackgroundJob";
        /// <summary>
        /// Column names used to read each segment row, which is an IDataModel indexed by name. The
        /// loader requires the segment to declare every one of these except CreationTime.
        /// CreationTime is read only as the fallback when LastModificationTime is null and
        /// SearchModifiedPeopleOnly is on.
        /// </summary>
        private const string PersonIdColumnName = "PersonId";
        private const string NameColumnName = "Name";
        private const string IdentificationColumnName = "Identification";
        private const string IdTributariaColumnName = "IdTributaria";
        private const string CreationTimeColumnName = "CreationTime";
        private const string LastModificationTimeColumnName = "LastModificationTime";
        private const string IsDeletedColumnName = "IsDeleted";

        /// <summary>
        /// Task identity passed to WriteLogHeader together with the localized friendly name and
        /// description.
        /// </summary>
        public const string TaskName = "LdiBatchEvaluation";
        
        private readonly WorkflowService _workflowService;
        private readonly IObjectMapper _objectMapper;
        private readonly IFeatureChecker _featureChecker;
        private readonly ISegmentService _segmentService;
        /// <summary>
        /// Used only to serialize the search terms into EvaluationClobData. Its two converters
        /// control how host sources and source kinds are written in that JSON. Hits stored in
        /// EvaluationMatch use default options instead.
        /// </summary>
        private readonly JsonSerializerOptions _searchTermsSerializerOptions;
        /// <summary>
        /// Counts evaluations toward the monthly limit. The loader seeds it with the number of this
        /// control's PersonControlRecords whose LastCheckedOnUtc falls in the current calendar
        /// month. Workers then add one for every item whose Evaluate returns true, which includes
        /// the skip paths as well as real evaluations.
        /// </summary>
        private int _evaluationCount;
        /// <summary>
        /// Totals of people seen, evaluated and skipped. ExecuteAsync seeds them from the
        /// BatchControlRecord, so a resumed execution continues its earlier totals. Workers
        /// increment them with Interlocked, and UpdateProcessCount persists them after the parallel
        /// loop, whether it succeeded or not.
        /// </summary>
        private int _totalPeople;
        private int _totalEvaluatedPeople;
        private int _totalSkippedPeople;
        /// <summary>
        /// Zero or less means no monthly limit. It is only replaced when the feature value parses
        /// as an int.
        /// </summary>
        private int _maxMonthlyEvaluationLimit;
        /// <summary>
        /// Compared with "CancelEvaluationOnLimit" in ExecuteAsync. Any other value, including the
        /// default set in the constructor, leads only to a warning notification when the limit is
        /// reached.
        /// </summary>
        private string _maxMonthlyEvaluationAction;
        /// <summary>
        /// Set by the loader to "ldi_" followed by the lower-cased tenancy name, and passed to
        /// every ElasticSearchService built for this run.
        /// </summary>
        private string _clientIndexName;
        /// <summary>
        /// ExecuteAsync appends an exclusion condition to this segment's statement before counting
        /// and reading it, so the object is modified for the rest of the run.
        /// </summary>
        private Segment _segment;
        private Settings.ElasticSeachSettings _elasticSearchSettings;
        private BatchControlConfigDto _batchControlConfig;
        /// <summary>
        /// Only set when source-kind alerts are enabled. It is handed to
        /// WorkflowService.StartWorkflow for each alert.
        /// </summary>
        private WorkflowDefinitionInfo _workflowDefinitionInfo;
        /// <summary>
        /// Built by the loader from the search configuration, keeping only sources that are both
        /// enabled for the tenant and listed in the config. It feeds CreateSearchTerms and is
        /// serialized onto the batch record.
        /// </summary>
        private BatchSearchConfiguration _batchSearchConfiguration;

        public BatchEvaluationAsyncBackgroundJob(WorkflowService workflowService,
                                                 IObjectMapper objectMapper,
                                                 IFeatureChecker featureChecker,
                                                 ISegmentService segmentService)
        {
            _workflowService = workflowService;
            _objectMapper = objectMapper;
            _featureChecker = featureChecker;
            _segmentService = segmentService;
            _evaluationCount = 0;
            _totalPeople = 0;
            _totalEvaluatedPeople = 0;
            _totalSkippedPeople = 0;
            _maxMonthlyEvaluationLimit = 0;
            _maxMonthlyEvaluationAction = "AlertUserOnLimit"; //AlertUserOnLimit or CancelEvaluationOnLimit
            // Built once per instance, so every evaluation written by this job serializes its
            // terms with the same converters.
            _searchTermsSerializerOptions = new JsonSerializerOptions();
            _searchTermsSerializerOptions.Converters.Add(new HostSourceDtoReduceWriterJsonConverter());
            _searchTermsSerializerOptions.Converters.Add(new HostSourceKindDtoReduceWriterJsonConverter());

            // Localized texts fetched through L(...) in this job resolve against the "Ldi" source.
            // LS(...) names its source explicitly.
            LocalizationSourceName = "Ldi";
        }

        /// <summary>
        /// Decides whether an evaluation raises a source-kind alert. It returns false unless alerts
        /// are enabled. Otherwise the filters apply in this order: empty hits, system-positive
        /// only, an untreated earlier alert, an earlier alert inside the skip window, and finally
        /// the source-kind code rule. It runs inside Evaluate's open transaction on the same
        /// connection, after the PersonControlRecord has been updated or inserted.
        /// </summary>
        private bool AlertPersonEvaluation(SqlServerApi dbapi, PersonControlRecord personRecord, EvaluationResponse result)
        {
            var config = _batchControlConfig.SourceKindAlertConfiguration;
            // A null alert configuration is treated the same as a disabled one.
            if (config?.IsEnabled ?? false)
            {
                // Hits?.Length == 0 is true only for a non-null, empty array. A null Hits array
                // passes this check.
                if (result.Hits?.Length == 0)
                    return false;

                // When SystemPositiveOnly is set, any system result other than SystemPositive
                // suppresses the alert, even if the codes match.
                if (config.SystemPositiveOnly && result.SystemResult != MatchResult.SystemPositive)
                    return false;

                // Evaluate builds a PersonControlRecord object for a first-time person without
                // setting Id, so it is 0. For such a person both the untreated-alert query and the
                // time-window queries are skipped.
                if (personRecord.Id != 0)
                {
                    using (var cmd = dbapi.CreateCommand(CommandType.Text))
                    {
                        // An alert for this person record that is still untreated (TreatedOnUtc
                        // null) blocks a new one, whatever SkipOption says. Reads use nolock.
                        cmd.CommandText = @"select count(1) from [Ldi].[SourceKindBatchControlAlert] with (nolock)
                                            where [PersonControlRecordId] = @p_PersonControlRecordId_0 
                                              and [TreatedOnUtc] is null";
                        cmd.Parameters.Add(new SqlParameter("@p_PersonControlRecordId_0", SqlDbType.BigInt) { Value = personRecord.Id });
                        var c = dbapi.ExecuteCountStatement(cmd);
                        if (c > 0)
                            return false;
                    }

                    DateTime f, t;
                    var now = Clock.Now;

                    // NinetyDays: t is first set to today's midnight only to derive f, ninety days
                    // earlier. Then t moves to the last second of today. Any alert created in that
                    // window, treated or not, suppresses a new one.
                    if (config.SkipOption == SkipOptionKind.NinetyDays)
                    {
                        t = now.Date;
                        f = t.AddDays(-90);
                        t = now.Date.AddDays(1).AddSeconds(-1);
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = @"select count(1) from [Ldi].[SourceKindBatchControlAlert] with (nolock)
                                                where [PersonControlRecordId] = @p_PersonControlRecordId_0 
                                                  and [CreatedOnUtc] >= @p_CreatedOnUtc_1
                                                  and [CreatedOnUtc] <= @p_CreatedOnUtc_2";
                            cmd.Parameters.Add(new SqlParameter("@p_PersonControlRecordId_0", SqlDbType.BigInt) { Value = personRecord.Id });
                            cmd.Parameters.Add(new SqlParameter("@p_CreatedOnUtc_1", SqlDbType.DateTime2) { Value = f });
                            cmd.Parameters.Add(new SqlParameter("@p_CreatedOnUtc_2", SqlDbType.DateTime2) { Value = t });
                            var c = dbapi.ExecuteCountStatement(cmd);
                            if (c > 0)
                                return false;
                        }
                    }
                    else if(config.SkipOption == SkipOptionKind.SameMonth)
                    {
                        // SameMonth: f is the first day of the current month at 00:00:00, and t is
                        // one second before the first of the next month. A run on day 20 of a
                        // 30-day month covers days 1 through 30 up to 23:59:59.
                        f = new DateTime(now.Year, now.Month, 1);
                        t = f.AddMonths(1).AddSeconds(-1);
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = @"select count(1) from [Ldi].[SourceKindBatchControlAlert] with (nolock)
                                                where [PersonControlRecordId] = @p_PersonControlRecordId_0 
                                                  and [CreatedOnUtc] >= @p_CreatedOnUtc_1
                                                  and [CreatedOnUtc] <= @p_CreatedOnUtc_2";
                            cmd.Parameters.Add(new SqlParameter("@p_PersonControlRecordId_0", SqlDbType.BigInt) { Value = personRecord.Id });
                            cmd.Parameters.Add(new SqlParameter("@p_CreatedOnUtc_1", SqlDbType.DateTime2) { Value = f });
                            cmd.Parameters.Add(new SqlParameter("@p_CreatedOnUtc_2", SqlDbType.DateTime2) { Value = t });
                            var c = dbapi.ExecuteCountStatement(cmd);
                            if (c > 0)
                                return false;
                        }
                    }
                    else if (config.SkipOption == SkipOptionKind.SameYear)
                    {
                        // SameYear: the window runs from the first day of the current year at
                        // 00:00:00 to its last day at 23:59:59. A SkipOption other than these
                        // three applies no window check.
                        f = new DateTime(now.Year, 1, 1);
                        t = f.AddYears(1).AddSeconds(-1);
                        using (var cmd = dbapi.CreateCommand(CommandType.Text))
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = @"select count(1) from [Ldi].[SourceKindBatchControlAlert] with (nolock)
                                                where [PersonControlRecordId] = @p_PersonControlRecordId_0 
                                                  and [CreatedOnUtc] >= @p_CreatedOnUtc_1
                                                  and [CreatedOnUtc] <= @p_CreatedOnUtc_2";
                            cmd.Parameters.Add(new SqlParameter("@p_PersonControlRecordId_0", SqlDbType.BigInt) { Value = personRecord.Id });
                            cmd.Parameters.Add(new SqlParameter("@p_CreatedOnUtc_1", SqlDbType.DateTime2) { Value = f });
                            cmd.Parameters.Add(new SqlParameter("@p_CreatedOnUtc_2", SqlDbType.DateTime2) { Value = t });
                            var c = dbapi.ExecuteCountStatement(cmd);
                            if (c > 0)
                                return false;
                        }
                    }
                }

                // MatchKind.All: every configured code must be the kind code of at least one hit.
                // Codes {A, B} with hits of kinds A, A, C give false. Codes {A} with the same hits
                // give true. An empty code list always gives false here.
                if (config.SourceKindCodeMatching == MatchKind.All)
                {
                    if (config.SourceKindCodes.Any() && config.SourceKindCodes.All(x => result.Hits.Any(h => h.Fuente.Kind.Code == x)))
                        return true;
                }
                else if (config.SourceKindCodeMatching == MatchKind.Any)
                {
                    // MatchKind.Any: one hit whose kind code is in the list suffices. Codes {A, B}
                    // with hits of kinds C, B give true.
                    if (result.Hits.Any(x => config.SourceKindCodes.Contains(x.Fuente.Kind.Code)))
                        return true;
                }
            }

            // Reached when alerts are disabled, when no code rule matched, or when
            // SourceKindCodeMatching is neither All nor Any.
            return false;
        }
        /// <summary>
        /// Carries an earlier decision over to a new hit. It scans the previous evaluation's
        /// matches whose result is not None, deserializes each stored response document, and
        /// returns the result of the first match whose hit Id equals the new hit's Id. With no
        /// previous evaluation, no loaded matches, no decided match or no matching Id, it returns
        /// None, so the new match starts undecided.
        /// </summary>
        private static EvaluationResultType ComputeMatchEvaluationResult(Evaluation previous, Hit hit)
        {
            if (previous?.Matches != null)
            {
                if (previous.Matches.Any(x => x.EvaluationResult != EvaluationResultType.None))
                {
                    foreach (var match in previous.Matches.Where(x => x.EvaluationResult != EvaluationResultType.None))
                    {
                        // Default options mirror how Evaluate writes SerializedResponseDocument
                        // (JsonSerializer.Serialize(hit) with no options), so the stored hit reads
                        // back with the same shape.
                        var jsonSerializerOptions = new JsonSerializerOptions();
                        var previousHit = JsonSerializer.Deserialize<Hit>(match.SerializedResponseDocument, jsonSerializerOptions);
                        if (previousHit.Id == hit.Id)
                            return match.EvaluationResult;
                    }
                }
            }

            return EvaluationResultType.None;
        }

        /// <summary>
        /// Builds the search request for one row. Name, Document and IdTributaria are filled only
        /// when their Search flag is on in the batch config, otherwise they stay null. A null
        /// column value becomes an empty string before normalization. Similarity factors, the
        /// name-and-document rule and the sources come from _batchSearchConfiguration. ToArray
        /// gives each request its own array.
        /// </summary>
        private SourcesSearchTerms CreateSearchTerms(IDataModel person) => new SourcesSearchTerms
        {
            Name = _batchControlConfig.SearchName ? Convert.ToString(person[NameColumnName] ?? "").NormalizeNameForSearch() : null,
            Document = _batchControlConfig.SearchDocument ? Convert.ToString(person[IdentificationColumnName] ?? "").NormalizeIdentificationForSearch() : null,
            IdTributaria = _batchControlConfig.SearchIdTributaria ? Convert.ToString(person[IdTributariaColumnName] ?? "").NormalizeIdentificationForSearch() : null,
            FactorSimilitud = _batchSearchConfiguration.FactorSimilitud,
            FactorSimilitudInverso = _batchSearchConfiguration.FactorSimilitudInverso,
            RequireNameAndDocument = _batchSearchConfiguration.RequireNameAndDocument,
            Sources = _batchSearchConfiguration.Sources.ToArray()
        };

        /// <summary>
        /// Processes one segment row. It returns true when the row counts: a real evaluation, each
        /// recorded skip, or a row dropped by an ArgumentException during search or registration.
        /// It returns false for a deleted person or one already stamped with this execution id.
        /// Skips touch only the existing PersonControlRecord. A real evaluation writes the
        /// Evaluation, its CLOB data, matches, person record and any alert in one transaction.
        /// Other exceptions propagate to the parallel loop.
        /// </summary>
        private bool Evaluate(SqlServerApi dbapi, ElasticSearchService searchService, BatchControlRecord record, IDataModel person)
        {
            // The handler captures gatewayDuration and adds the elapsed milliseconds of every
            // GatewayDuration event raised during a search. This gives the gateway share of one
            // attempt for the PERF log.
            long gatewayDuration = 0;
            StopwatchEventHandler handler = (sender, e) => { gatewayDuration += e.ElapsedMilliseconds; };

            TaskLogger("Evaluate - Start", LogSeverity.Info);

            try
            {
                // Deleted people return false before any read or write. They add nothing to the
                // totals, the progress count or the monthly evaluation count.
                if ((bool)person[IsDeletedColumnName])
                {
                    return false;
                }

                var personId = Convert.ToInt64(person[PersonIdColumnName]);
                // Looked up by tenant, person and this control. Null means the person has never
                // been processed for this control, which changes several branches below.
                var personRecord = LoadPersonControlRecord(dbapi, personId, record.ControlId, _tenantId);
                if (personRecord != null)
                {
                    // LastExecutionId equal to the current execution means this person was already
                    // handled in this run. Returning false keeps it from being counted twice. The
                    // NotIn condition built in ExecuteAsync normally keeps such rows out of the
                    // segment data already.
                    if (personRecord.LastExecutionId == _executionId)
                    {
                        TaskLogger("Evaluate - Skipping Evaluation - Reason: re-entrance.", LogSeverity.Debug);
                        return false;
                    }
                }

                // The alias becomes part of Identification. Appending ".Output" for
                // People.Customer changes the key under which earlier evaluations are found, so
                // altering it would detach people from their evaluation chains.
                var entityAlias = _segment.Statement.DatabaseObject.ToString();
                if (entityAlias == "People.Customer") //Hack: because Customers are masterdata
                    entityAlias += ".Output";

                // Example: alias People.Customer.Output, config Id 7 and PersonId 1234 give
                // "Batch:People.Customer.Output:7:1234". This string is the key for finding the
                // previous evaluation and is stored on the new one.
                var identification = $"Batch:{entityAlias}:{_batchControlConfig.Id}:{person[PersonIdColumnName]}";
                Evaluation previous = null;
                if (personRecord != null)
                {
                    // If the source novelty date stored at the last real check is the same as or
                    // later than the one fetched for this run, the sources have not changed since.
                    // The person is then skipped without a search.
                    if (personRecord.CheckedOnFechaNovedad >= record.FechaNovedad)
                    {
                        //Não é necessário avaliar mais nada pois nenhum desses dados mudou desde a última vez que foi avaliado
                        Interlocked.Increment(ref _totalPeople);
                        Interlocked.Increment(ref _totalSkippedPeople);

                        // A skip changes only State, LastExecutionId and ProcessCount.
                        // LastCheckedOnUtc and CheckedOnFechaNovedad keep the values of the last
                        // real evaluation, which the next run compares against. Stamping
                        // LastExecutionId makes the re-entrance check and the NotIn filter exclude
                        // this person for the rest of the execution.
                        var skipUpdate = new UpdateStatement(new DatabaseObject("Ldi", "PersonControlRecord"));
                        skipUpdate.Columns.Add(new SetColumn("State", DataType.NVarChar, Enum.GetName(ControlState.SkippedPersonNotModified)));
                        skipUpdate.Columns.Add(new SetColumn("LastExecutionId", DataType.NVarChar, _executionId));
                        skipUpdate.Columns.Add(new SetColumn("ProcessCount", DataType.BigInt, personRecord.ProcessCount + 1));

                        skipUpdate.WhereConditions.Add(new SearchCondition(
                            new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equal, personRecord.Id)));

                        using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(skipUpdate))
                        {
                            TaskLogger(cmd, "Regiter skipped evaluation - Reason: source not modified.", LogSeverity.Debug);

                            dbapi.ExecuteNonQuery(cmd);
                        }

                        return true;
                    }

                    // Compares LastModificationTime, or CreationTime when it is null, converted to
                    // UTC, with LastCheckedOnUtc. Modified at 10:00 UTC and last checked at 11:00
                    // UTC means a skip. Modified at 12:00 UTC means a new search. Only runs when
                    // the flag is on and a control record exists.
                    if (_batchControlConfig.SearchModifiedPeopleOnly)
                    {
                        var personModificationTime = (DateTime?)person[LastModificationTimeColumnName] ?? (DateTime)
                                                                                                              person[CreationTimeColumnName];

                        //We assume all people have a value for CreationTime property
                        if (personModificationTime.ToUniversalTime() <= personRecord.LastCheckedOnUtc)
                        {
                            //Não é necessário avaliar mais nada pois não foram modificados os direito do cliente, nem as alertas, nem sofreram altereações
                            Interlocked.Increment(ref _totalPeople);
                            Interlocked.Increment(ref _totalSkippedPeople);

                            var skipUpdate = new UpdateStatement(new DatabaseObject("Ldi", "PersonControlRecord"));
                            // SkippedClientNotModified records that this skip came from the
                            // person's own data, not from the sources.
                            skipUpdate.Columns.Add(new SetColumn("State", DataType.NVarChar, Enum.GetName(ControlState.SkippedClientNotModified)));
                            skipUpdate.Columns.Add(new SetColumn("LastExecutionId", DataType.NVarChar, _executionId));
                            skipUpdate.Columns.Add(new SetColumn("ProcessCount", DataType.BigInt, personRecord.ProcessCount + 1));

                            skipUpdate.WhereConditions.Add(new SearchCondition(
                                new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equal, personRecord.Id)));

                            using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(skipUpdate))
                            {
                                TaskLogger(cmd, "Regiter skipped evaluation - Reason: person not modified.", LogSeverity.Debug);
                                dbapi.ExecuteNonQuery(cmd);
                            }

                            return true;
                        }
                    }

                    // Loads the tail of the evaluation chain for this Identification, which is the
                    // row with no NextEvaluationId. A person without a control record never gets
                    // here, so its new Evaluation starts a chain with no PrevEvaluationId.
                    TaskLogger("Evaluate - Getting Last Evaluation for: Identification = " + identification, LogSeverity.Debug);
                    previous = LoadPreviousEvaluationForIdentification(dbapi, identification, _tenantId);
                    // Matches are read only when the previous evaluation recorded some. They feed
                    // both the unchanged-result check and ComputeMatchEvaluationResult.
                    if (previous != null && previous.MatchCount > 0)
                        previous.Matches = LoadEvaluationMatches(dbapi, previous);
                }

                TaskLogger("Evaluate - Evaluating - " + identification, LogSeverity.Debug);

                try
                {
                    SourcesSearchTerms terms = null;
                    EvaluationResponse result = null;

                    // attempt starts at -1 and is incremented first, so the tries are numbered 0,
                    // 1 and 2. A StatusCodeException on tries 0 and 1 is logged and the loop
                    // repeats. On try 2 it is rethrown. A successful search breaks out, and any
                    // other exception type leaves at once. Terms and converter are rebuilt on
                    // every try.
                    var attempt = -1;
                    do
                    {
                        attempt++;
                        terms = CreateSearchTerms(person);

                        var cvt = new SourcesSearchResultConverter<EvaluationResponse>(terms);
                        var sw1 = Stopwatch.StartNew();
                        try
                        {
                            // The counter is reset per try, and the handler is attached only
                            // around the Search call, so each PERF line reports one try.
                            gatewayDuration = 0;
                            searchService.GatewayDuration += handler;
                            result = searchService.Search<EvaluationResponse, SourcesSearchResultConverter<EvaluationResponse>>(terms, cvt);
                            searchService.GatewayDuration -= handler;
                            TaskLogger($"[PERF] Evaluate - Gateway to ElasticSearch took: {gatewayDuration}ms", LogSeverity.Warn);

                            break;
                        }
                        catch (StatusCodeException scex)
                        {
                            if (attempt >= 2)
                            {
                                TaskLogger("Search on ElasticSearch failed 3 times", scex, LogSeverity.Error);
                                throw;
                            }
                            TaskLogger($"Search on ElasticSearch failed try {attempt}/3.", LogSeverity.Warn);
                        }
                        finally
                        {
                            // Runs on success, retry and rethrow alike, so every try's total time
                            // is logged.
                            sw1.Stop();
                            TaskLogger($"[PERF] Evaluate - Search with ElasticSearch took: {sw1.ElapsedMilliseconds}ms", LogSeverity.Warn);
                        }
                    } while (attempt < 3);

                    // Guards against the loop ending without a result, before anything is written.
                    if (result == null)
                        throw new PeltafenComplianceException("'result' is null after sources search.");

                    // With a previous evaluation, the new search can make writing unnecessary: no
                    // matches then and now, or exactly the same set of hit Ids. In both cases only
                    // the skip update runs, and no new Evaluation is added to the chain.
                    if (previous != null)
                    {
                        if (previous.MatchCount == 0 && result.MatchCount == 0)
                        {
                            //não é necessário continuar a avaliar pois o cliente não tem cruzes
                            Interlocked.Increment(ref _totalPeople);
                            Interlocked.Increment(ref _totalSkippedPeople);

                            var skipUpdate = new UpdateStatement(new DatabaseObject("Ldi", "PersonControlRecord"));
                            skipUpdate.Columns.Add(new SetColumn("State", DataType.NVarChar, Enum.GetName(ControlState.SkippedPersonNotModified)));
                            skipUpdate.Columns.Add(new SetColumn("LastExecutionId", DataType.NVarChar, _executionId));
                            skipUpdate.Columns.Add(new SetColumn("ProcessCount", DataType.BigInt, personRecord.ProcessCount + 1));

                            skipUpdate.WhereConditions.Add(new SearchCondition(
                                new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equal, personRecord.Id)));

                            using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(skipUpdate))
                            {
                                TaskLogger(cmd, "Regiter skipped evaluation - Reason: source not modified.", LogSeverity.Debug);

                                dbapi.ExecuteNonQuery(cmd);
                            }
                            return true;
                        }
                        else if (previous.MatchCount == result.MatchCount)
                        {
                            var allInPrevious = true;
                            // If the first loop breaks early, prevHits is incomplete, but
                            // allInPrevious is already false, so the second loop's outcome does
                            // not matter.
                            var prevHits = new List<Hit>(previous.MatchCount);
                            foreach (var match in previous.Matches)
                            {
                                var jsonSerializerOptions = new JsonSerializerOptions();
                                var prevHit = JsonSerializer.Deserialize<Hit>(match.SerializedResponseDocument, jsonSerializerOptions);
                                prevHits.Add(prevHit);
                                var newHit = result.Hits.FirstOrDefault(h => h.Id == prevHit.Id);
                                if (newHit == null)
                                {
                                    allInPrevious = false;
                                    break;
                                }
                            }

                            var allInNew = true;
                            foreach (var newHit in result.Hits)
                            {
                                if (!prevHits.Any(x => x.Id == newHit.Id))
                                {
                                    allInNew = false;
                                    break;
                                }
                            }

                            if (allInPrevious && allInNew)
                            {
                                //não é necessário continuar a avaliar pois os mesmo registros foram encontrados  
                                Interlocked.Increment(ref _totalPeople);
                                Interlocked.Increment(ref _totalSkippedPeople);

                                var skipUpdate = new UpdateStatement(new DatabaseObject("Ldi", "PersonControlRecord"));
                                skipUpdate.Columns.Add(new SetColumn("State", DataType.NVarChar, Enum.GetName(ControlState.SkippedPersonNotModified)));
                                skipUpdate.Columns.Add(new SetColumn("LastExecutionId", DataType.NVarChar, _executionId));
                                skipUpdate.Columns.Add(new SetColumn("ProcessCount", DataType.BigInt, personRecord.ProcessCount + 1));

                                skipUpdate.WhereConditions.Add(new SearchCondition(
                                    new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equal, personRecord.Id)));

                                using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(skipUpdate))
                                {
                                    TaskLogger(cmd, "Regiter skipped evaluation - Reason: source not modified.", LogSeverity.Debug);

                                    dbapi.ExecuteNonQuery(cmd);
                                }
                                return true;
                            }
                        }
                    }

                    // One timestamp shared by the Evaluation, the CLOB-linked rows, the
                    // PersonControlRecord and any alert written for this evaluation.
                    var registerDate = Clock.Now.Truncate();

                    var sw2 = Stopwatch.StartNew();
                    try
                    {
                        // Every write from here to the commit shares dbapi's transaction. Any
                        // exception rolls all of them back, including the person record change and
                        // the alert row, and then propagates. The ArgumentException handler below
                        // catches only that exception type.
                        dbapi.BeginTransaction();

                        var evInsert = new InsertStatement(new DatabaseObject("Ldi", "Evaluation"));
                        // PrevEvaluationId links back to the tail. The later update of the tail's
                        // NextEvaluationId closes the link, so each Identification keeps a single
                        // chain whose last row has a null NextEvaluationId.
                        evInsert.Columns.Add(new AutonumericColumn());
                        if (previous != null)
                            evInsert.Columns.Add(new SetColumn("PrevEvaluationId", DataType.BigInt, previous.Id));
                        evInsert.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                        evInsert.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime2, registerDate));
                        evInsert.Columns.Add(new SetColumn("CreatedById", DataType.BigInt, _userIdentifier.UserId));
                        evInsert.Columns.Add(new SetColumn("ServiceKind", DataType.NVarChar, Enum.GetName(LdiServiceKind.PersonEvaluation)));
                        evInsert.Columns.Add(new SetColumn(IdentificationColumnName, DataType.NVarChar, identification));
                        evInsert.Columns.Add(new SetColumn(PersonIdColumnName, DataType.BigInt, person[PersonIdColumnName]));
                        if (terms.Name.IsPresent())
                            evInsert.Columns.Add(new SetColumn("SearchedName", DataType.NVarChar, terms.Name.Trim().Ellipse(256)));
                        if (terms.Document.IsPresent())
                            evInsert.Columns.Add(new SetColumn("SearchedDocument", DataType.NVarChar, terms.Document.Trim().Ellipse(128)));
                        if(terms.IdTributaria.IsPresent())
                            evInsert.Columns.Add(new SetColumn("SearchedIdTributaria", DataType.NVarChar, terms.IdTributaria.Trim().Ellipse(128)));
                        evInsert.Columns.Add(new SetColumn("IncludesOwnSources", DataType.Bit, result.IncludesOwnSources ? 1 : 0));
                        evInsert.Columns.Add(new SetColumn("MatchCount", DataType.Int, result.MatchCount));
                        evInsert.Columns.Add(new SetColumn("SystemResult", DataType.Int, (int)result.SystemResult));
                        // The evaluation starts with result None. Individual matches may still
                        // carry an earlier decision, through ComputeMatchEvaluationResult.
                        evInsert.Columns.Add(new SetColumn("EvaluationResult", DataType.NVarChar, Enum.GetName(EvaluationResultType.None)));

                        long evaluationId;
                        long personControlRecordId;
                        using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(evInsert))
                        {
                            TaskLogger(cmd, "Inserting evaluation for: " + identification, LogSeverity.Debug);
                            // An id of 0 is treated as a failed insert. Throwing here rolls back
                            // the transaction.
                            evaluationId = dbapi.ExecuteNonQueryAndGetId<long>(cmd);
                            if (evaluationId == 0)
                                throw new PeltafenComplianceException("'evaluationId' is 0 after insert evaluation.");
                        }

                        var clobInsert = new InsertStatement(new DatabaseObject("Ldi", "EvaluationClobData"));
                        clobInsert.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                        clobInsert.Columns.Add(new SetColumn("EvaluationId", DataType.BigInt, evaluationId));
                        // The request is stored with the custom converters held in
                        // _searchTermsSerializerOptions.
                        clobInsert.Columns.Add(new SetColumn("SerializedSourcesSearchRequest", DataType.NVarChar,
                                                             JsonSerializer.Serialize(terms, _searchTermsSerializerOptions)));
                        using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(clobInsert))
                        {
                            TaskLogger(cmd, $"Inserting CLOB data for evaluation: {evaluationId}", LogSeverity.Debug);

                            dbapi.ExecuteNonQuery(cmd);
                        }

                        if (previous != null)
                        {
                            var prevUpdate = new UpdateStatement(new DatabaseObject("Ldi", "Evaluation"));
                            prevUpdate.Columns.Add(new SetColumn("NextEvaluationId", DataType.BigInt, evaluationId));

                            prevUpdate.WhereConditions.Add(new SearchCondition(
                                new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equal, previous.Id)));

                            using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(prevUpdate))
                            {
                                TaskLogger(cmd, "Updating previous evaluation reference", LogSeverity.Debug);

                                dbapi.ExecuteNonQuery(cmd);
                            }
                        }

                        // Hits?.Length > 0 skips this block for both null and empty arrays. Each
                        // hit becomes one EvaluationMatch row. Document and IdTributaria columns
                        // are set only when present. The whole hit is kept as JSON so later runs
                        // can compare hit Ids and carry decisions over.
                        if (result.Hits?.Length > 0)
                        {
                            TaskLogger($"Evaluate - Inserting {result.Hits.Length} evaluation hits...", LogSeverity.Debug);

                            for (int i = 0; i < result.Hits.Length; i++)
                            {
                                var hit = result.Hits[i];

                                var hitInsert = new InsertStatement(new DatabaseObject("Ldi", "EvaluationMatch"));
                                hitInsert.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                                hitInsert.Columns.Add(new SetColumn("EvaluationId", DataType.BigInt, evaluationId));
                                hitInsert.Columns.Add(new SetColumn("EvaluationResult", DataType.NVarChar,
                                                                    Enum.GetName(ComputeMatchEvaluationResult(previous, hit))));
                                hitInsert.Columns.Add(new SetColumn("Score", DataType.Int, hit.Score));
                                hitInsert.Columns.Add(new SetColumn("IsDocumentMatch", DataType.Bit, hit.IsDocumentMatch ? 1 : 0));
                                hitInsert.Columns.Add(new SetColumn("SourceId", DataType.Int, hit.Fuente.Id));
                                hitInsert.Columns.Add(new SetColumn("SourceKindId", DataType.Int, hit.Fuente.KindId));
                                hitInsert.Columns.Add(new SetColumn(NameColumnName, DataType.NVarChar, hit.Nombre));
                                if (hit.Documento.IsPresent())
                                    hitInsert.Columns.Add(new SetColumn("Document", DataType.NVarChar, hit.Documento));
                                if (hit.IdTributaria.IsPresent())
                                    hitInsert.Columns.Add(new SetColumn(IdTributariaColumnName, DataType.NVarChar, hit.IdTributaria));
                                hitInsert.Columns.Add(new SetColumn("SerializedResponseDocument", DataType.NVarChar,
                                                                    JsonSerializer.Serialize(hit)));

                                using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(hitInsert))
                                {
                                    TaskLogger(cmd, "Inserting evaluation hit", LogSeverity.Debug);

                                    dbapi.ExecuteNonQuery(cmd);
                                }
                            }
                        }

                        // Counters are bumped before the commit. If a later step throws, the
                        // transaction rolls back, but these increments remain.
                        Interlocked.Increment(ref _totalPeople);
                        Interlocked.Increment(ref _totalEvaluatedPeople);

                        // For a known person the update sets State Evaluated and moves
                        // LastCheckedOnUtc and CheckedOnFechaNovedad forward. Those are the values
                        // the skip checks compare against on the next run. ProcessCount grows by
                        // one on every path that touches the record.
                        if (personRecord != null)
                        {
                            personControlRecordId = personRecord.Id;

                            var pcrUpdate = new UpdateStatement(new DatabaseObject("Ldi", "PersonControlRecord"));
                            pcrUpdate.Columns.Add(new SetColumn("State", DataType.NVarChar, Enum.GetName(ControlState.Evaluated)));
                            pcrUpdate.Columns.Add(new SetColumn("LastEvaluationId", DataType.BigInt, evaluationId));
                            pcrUpdate.Columns.Add(new SetColumn("LastExecutionId", DataType.NVarChar, _executionId));
                            pcrUpdate.Columns.Add(new SetColumn("LastCheckedExecutionId", DataType.NVarChar, _executionId));
                            pcrUpdate.Columns.Add(new SetColumn("LastCheckedOnUtc", DataType.DateTime2, registerDate));
                            pcrUpdate.Columns.Add(new SetColumn("CheckedOnFechaNovedad", DataType.DateTime2, record.FechaNovedad));
                            pcrUpdate.Columns.Add(new SetColumn("ProcessCount", DataType.BigInt, personRecord.ProcessCount + 1));

                            pcrUpdate.WhereConditions.Add(new SearchCondition(
                                new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equal, personRecord.Id)));

                            using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(pcrUpdate))
                            {
                                TaskLogger(cmd, "Updating person as evaluated.", LogSeverity.Debug);

                                dbapi.ExecuteNonQuery(cmd);
                            }
                        }
                        else
                        {
                            // First evaluation of this person for this control. ProcessCount
                            // starts at 1, and the returned id is needed for the alert row.
                            var pcrInsert = new InsertStatement(new DatabaseObject("Ldi", "PersonControlRecord"));
                            pcrInsert.Columns.Add(new AutonumericColumn());
                            pcrInsert.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                            pcrInsert.Columns.Add(new SetColumn(PersonIdColumnName, DataType.BigInt, person[PersonIdColumnName]));
                            pcrInsert.Columns.Add(new SetColumn("ControlId", DataType.BigInt, _batchControlConfig.Id));
                            pcrInsert.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime2, registerDate));
                            pcrInsert.Columns.Add(new SetColumn("State", DataType.NVarChar, Enum.GetName(ControlState.Evaluated)));
                            pcrInsert.Columns.Add(new SetColumn("LastEvaluationId", DataType.BigInt, evaluationId));
                            pcrInsert.Columns.Add(new SetColumn("LastExecutionId", DataType.NVarChar, _executionId));
                            pcrInsert.Columns.Add(new SetColumn("LastCheckedExecutionId", DataType.NVarChar, _executionId));
                            pcrInsert.Columns.Add(new SetColumn("LastCheckedOnUtc", DataType.DateTime2, registerDate));
                            pcrInsert.Columns.Add(new SetColumn("CheckedOnFechaNovedad", DataType.DateTime2, record.FechaNovedad));
                            pcrInsert.Columns.Add(new SetColumn("ProcessCount", DataType.BigInt, 1));

                            using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(pcrInsert))
                            {
                                TaskLogger(cmd, "Inserting person as evaluated...", LogSeverity.Debug);

                                personControlRecordId = dbapi.ExecuteNonQueryAndGetId<long>(cmd);
                            }

                            // Builds the record from the values just inserted, so
                            // AlertPersonEvaluation and the workflow start have a
                            // PersonControlRecord to read. Id is not set on it, so it keeps its
                            // default of 0.
                            personRecord = new PersonControlRecord
                            {
                                TenantId = _tenantId,
                                PersonId = Convert.ToInt64(person[PersonIdColumnName]),
                                ControlId = _batchControlConfig.Id,
                                CreatedOnUtc = registerDate,
                                State = ControlState.Evaluated,
                                LastEvaluationId = evaluationId,
                                LastExecutionId = _executionId,
                                LastCheckedExecutionId = _executionId,
                                LastCheckedOnUtc = registerDate,
                                CheckedOnFechaNovedad = record.FechaNovedad.Value,
                                ProcessCount = 1
                            };
                        }

                        // When the alert rules pass, the workflow is started first, and its
                        // instance id is stored on the alert row in the same transaction.
                        if (AlertPersonEvaluation(dbapi, personRecord, result))
                        {
                            // DaysToExpiration 0 means no expiration. Otherwise it counts from
                            // today's local midnight, so 15 gives midnight fifteen days from
                            // today. The ExpirationDate column is written only when a date exists.
                            var expirationDate = _batchControlConfig.SourceKindAlertConfiguration.DaysToExpiration != 0
                                                 ? DateTime.Today.AddDays(_batchControlConfig.SourceKindAlertConfiguration.DaysToExpiration)
                                                 : (DateTime?)null;
                            // The same id becomes the alert row's key and part of the workflow's
                            // treatment endpoint, so the workflow points at this alert.
                            var alertId = Guid.NewGuid().ToString();

                            string wfInstanceId = _workflowService.StartWorkflow(
                                dbapi,
                                _workflowDefinitionInfo,
                                new StartWorkflow
                                {
                                    WorkflowId = _batchControlConfig.SourceKindAlertConfiguration.WorkflowId,
                                    EventName = _batchControlConfig.SourceKindAlertConfiguration.Name,
                                    EventType = "Ldi.SourceKindBatchControlAlert",
                                    EventSource = nameof(LdiModule),
                                    EventExpirationDate = expirationDate,
                                    PersonId = personRecord.PersonId,
                                    TreatmentEndpoint = $"app/ldi/alerts/source-kind-batch-control-alert/{alertId}",
                                    ViewEndpoint = $"app/ldi/evaluations/details/{evaluationId}"
                                },
                                _tenantId,
                                _userIdentifier.UserId);

                            TaskLogger($"Evaluate - Workflow started for alert: '{alertId}'.", LogSeverity.Debug);

                            var alertInsert = new InsertStatement(new DatabaseObject("Ldi", "SourceKindBatchControlAlert"));
                            alertInsert.Columns.Add(new SetColumn("Id", DataType.NVarChar, alertId));
                            alertInsert.Columns.Add(new SetColumn("TenantId", DataType.Int, _tenantId));
                            alertInsert.Columns.Add(new SetColumn("BatchControlConfigId", DataType.BigInt, _batchControlConfig.Id));
                            alertInsert.Columns.Add(new SetColumn("BatchControlRecordId", DataType.BigInt, record.Id));
                            alertInsert.Columns.Add(new SetColumn("PersonControlRecordId", DataType.BigInt, personControlRecordId));
                            alertInsert.Columns.Add(new SetColumn("EvaluationId", DataType.BigInt, evaluationId));
                            alertInsert.Columns.Add(new SetColumn("CreatedOnUtc", DataType.DateTime2, registerDate));
                            alertInsert.Columns.Add(new SetColumn("CreatedByUserId", DataType.BigInt, _userIdentifier.UserId));
                            alertInsert.Columns.Add(new SetColumn("WorkflowInstanceId", DataType.NVarChar, wfInstanceId));
                            if (expirationDate.HasValue)
                                alertInsert.Columns.Add(new SetColumn("ExpirationDate", DataType.DateTime2, expirationDate));
                            alertInsert.Columns.Add(new SetColumn("AlertName", DataType.NVarChar, _batchControlConfig.SourceKindAlertConfiguration.Name));
                            // Stores the alert configuration as serialized text next to the alert,
                            // alongside the name used for EventName.
                            alertInsert.Columns.Add(new SetColumn("SerializedConfiguration", DataType.NVarChar, _batchControlConfig.SerializedSourceKindAlertConfiguration));
                            using (var cmd = dbapi.InsertCmdBuilder.BuildCommand(alertInsert))
                            {
                                TaskLogger(cmd, "Inserting Inserting alert...", LogSeverity.Debug);
                                dbapi.ExecuteNonQuery(cmd);
                            }
                        }

                        dbapi.CommitTransaction();
                    }
                    catch
                    {
                        // Rolls back and rethrows, so the outer ArgumentException handler or the
                        // parallel loop sees the original exception.
                        dbapi.RollbackTransaction();
                        throw;
                    }
                    finally
                    {
                        sw2.Stop();
                        TaskLogger($"[PERF] Evaluate - Register with transaction took: {sw2.ElapsedMilliseconds}ms", LogSeverity.Warn);
                    }

                    return true;
                }
                catch (ArgumentException exc)
                {
                    // Catches ArgumentException and its subtypes from the search or the
                    // transaction. The person is counted as skipped. If a control record object
                    // exists, it is marked SkippedProcessError with LastCheckedExecutionId
                    // stamped. LastExecutionId is not set here, so the NotIn filter in
                    // ExecuteAsync does not exclude this person if the same execution is run
                    // again. Returning true also counts the row toward the monthly total.
                    TaskLogger("Evaluate - Skipping Evaluation - Reason: ArgumentException", exc, LogSeverity.Error);

                    Interlocked.Increment(ref _totalPeople);
                    Interlocked.Increment(ref _totalSkippedPeople);

                    if (personRecord != null)
                    {
                        var pcrUpdate = new UpdateStatement(new DatabaseObject("Ldi", "PersonControlRecord"));
                        pcrUpdate.Columns.Add(new SetColumn("State", DataType.NVarChar, Enum.GetName(ControlState.SkippedProcessError)));
                        pcrUpdate.Columns.Add(new SetColumn("LastCheckedExecutionId", DataType.NVarChar, _executionId));
                        pcrUpdate.Columns.Add(new SetColumn("ProcessCount", DataType.BigInt, personRecord.ProcessCount + 1));

                        pcrUpdate.WhereConditions.Add(new SearchCondition(
                            new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equal, personRecord.Id)));

                        using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(pcrUpdate))
                        {
                            TaskLogger(cmd, "Updating person as evaluated.", LogSeverity.Debug);

                            dbapi.ExecuteNonQuery(cmd);
                        }
                    }

                    return true;
                }
            }
            finally
            {
                // Logs the end marker on every path, including returns and exceptions.
                TaskLogger("Evaluate - End", LogSeverity.Info);
            }
        }
                
        /// <summary>
        /// Drives the whole run. The order matters. Configuration loads before the status and
        /// record calls. The record's totals seed the counters. The novelty date is fetched and
        /// saved before the loop, because Evaluate compares against it. The exclusion condition is
        /// added before the segment is counted and read. After the try, a single switch turns the
        /// caught exception into the final record state, execution status and notification.
        /// </summary>
        public override async Task ExecuteAsync(JobArgs args)
        {
            // The catches below store the exception and a mode from 1 to 6. Mode 0 means success
            // or an early return, and the switch then does nothing.
            Exception jobException = null;
            int mode = 0;

            // Thrown before the outer try, so a null argument gets none of the failure bookkeeping
            // below.
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            BatchControlRecord record = null;
            var sw = Stopwatch.StartNew();

            try
            {
                try
                {
                    await ProcessArgumentsAndLoadConfigurationAsync(args);

                    // The execution is flagged as executing before the cancellation check, so a
                    // cancelled run still passes through the executing state.
                    await StatusService.SetExecutionExecutingAsync(_tenantId, _executionId);

                    // A cancellation requested before the record is created ends in mode 3.
                    // RegisterProcessFailureAsync then returns at once because record is still
                    // null.
                    if (await StatusService.IsCancellationRequestedAsync(_tenantId, _executionId))
                        throw new OperationCanceledException();

                    // Creates or resumes the record. Its stored totals seed the counters, so a
                    // resumed execution keeps counting from where it stopped.
                    record = GetAndInitializeBatchControlRecord();
                    _totalPeople = record.TotalPeople;
                    _totalSkippedPeople = record.TotalSkippedPeople;
                    _totalEvaluatedPeople = record.TotalEvaluatedPeople;
                    // Progress numbering starts after the people already evaluated or skipped in
                    // this execution. For example, 300 evaluated and 200 skipped earlier make the
                    // first item processed now number 501.
                    int count = _totalEvaluatedPeople + _totalSkippedPeople;

                    // If this month's count already meets the limit and the action is
                    // CancelEvaluationOnLimit, the job stops before any person is read. The record
                    // is marked Successful with the message as its FailureReason, the user is
                    // warned, and the execution state is Cancelled. With the other action the run
                    // continues and is reported after the loop.
                    if (_maxMonthlyEvaluationLimit > 0 && _evaluationCount >= _maxMonthlyEvaluationLimit)
                    {
                        if ("CancelEvaluationOnLimit".Equals(_maxMonthlyEvaluationAction))
                        {
                            var msg = string.Format(L("Ldi.BatchEvaluationTask.Notif.MaxMonthlyEvaluationsLimitReached.TaskCanceled"), _batchControlConfig.Name);

                            await RegisterProcessSuccessAsync(record, msg);
                            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                            {
                                NotificationName = "Notification.BackgroundJob",
                                Message = msg,
                                TenantId = _tenantId,
                                UserIds = new[] { _userIdentifier.UserId },
                                Severity = NotificationSeverity.Warn
                            });
                            await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled, msg);

                            TaskLogger("Task Canceled - " + msg, LogSeverity.Warn);
                            return;
                        }
                    }

                    // The novelty date is put on the in-memory record used by Evaluate's
                    // comparisons and persisted by UpdateFechaNovedad before any person is
                    // processed.
                    record.FechaNovedad = await GetFechaNovedadAsync();
                    UpdateFechaNovedad(record);

                    // The exclusion is applied to PersonId when the segment has a column of that
                    // name, otherwise to "Id".
                    var keyColumn = _segment.Statement.Columns.Any(x => x.ColumnName == PersonIdColumnName) ? PersonIdColumnName : "Id";

                    // AndAlso joins the new predicate to any existing conditions. A segment
                    // without conditions gets it with no relation. The subquery lists people
                    // already stamped with this execution id, so a resumed execution reads only
                    // people not yet handled. The execution id is embedded as a literal with
                    // single quotes doubled, and the tenant id is an int.
                    var cond = new SearchCondition
                    {
                        Relation = _segment.Statement.WhereConditions.Count > 0 ? RelationalOperator.AndAlso : RelationalOperator.None
                    };
                    cond.Predicates.Add(new SqlPredicate(
                        new PredicateColumn(keyColumn, DataType.BigInt, _segment.Statement.DatabaseObject),
                        ComparisonOperator.NotIn,
                        $"(select [PersonId] from [Ldi].[PersonControlRecord] where [TenantId] = {_tenantId} and [LastExecutionId] = '{_executionId.Replace("'", "''")}')"
                    ));
                    _segment.Statement.WhereConditions.Add(cond);

                    // Counts only rows left after the exclusion. Zero skips the whole parallel
                    // phase, and the run goes straight to the limit check and success handling.
                    var total = _segmentService.CountSegmentedData(_tenantId, _segment);

                    if (total > 0)
                    {
                        var items = _segmentService.GetSegmentedData(_tenantId, _segment);
                        // ThreadLocal lazily builds one ElasticSearchService per worker thread
                        // with the same endpoint, credentials, keep-alive flag and index names, so
                        // a service instance is not shared between threads.
                        var searchService = new ThreadLocal<ElasticSearchService>(() => new ElasticSearchService(Logger, LocalizationManager,
                                                                                                                 new ExternalServiceEndpoint
                                                                                                                 {
                                                                                                                     BaseUri = _elasticSearchSettings.BaseUri,
                                                                                                                     UserName = _elasticSearchSettings.UserName,
                                                                                                                     Password = _elasticSearchSettings.Password,
                                                                                                                     KeepAliveTcpConnection = _elasticSearchSettings.KeepAliveTcpConnection
                                                                                                                 },
                                                                                                                 _elasticSearchSettings.IndexName, _clientIndexName));
                        // The token is cancelled only when the monthly limit is reached with the
                        // cancel action. A user cancellation takes the OperationCanceledException
                        // path inside the body.
                        var cts = new CancellationTokenSource();
                        var po = new ParallelOptions()
                        {
                            CancellationToken = cts.Token,
                            MaxDegreeOfParallelism = Convert.ToInt32(Math.Ceiling(Environment.ProcessorCount * 0.75 * 2.0))
                        };

                        TaskLogger($"Starting parallel process with MaxDegreeOfParallelism: {po.MaxDegreeOfParallelism}", LogSeverity.Warn);

                        try
                        {
                            Parallel.ForEach(items, po, item =>
                            {
                                int processCount = 0;
                                int evaluation = 0;

                                // A user cancellation throws inside the body. Parallel.ForEach
                                // wraps it in an AggregateException, the handler below unwraps it,
                                // and the outer catch maps it to mode 3.
                                if (StatusService.IsCancellationRequested(_tenantId, _executionId))
                                    throw new OperationCanceledException();

                                // Each item opens its own connection and closes it in the finally
                                // block, so the transaction in Evaluate never spans items.
                                using (var dbapi = new SqlServerApi(GetDbConnection(_tenant)))
                                {
                                    try
                                    {
                                        dbapi.OpenConnection();

                                        try
                                        {
                                            var sw = Stopwatch.StartNew();
                                            try
                                            {
                                                // Only a true result adds to the monthly count.
                                                // evaluation keeps this thread's incremented value
                                                // for the limit check below and stays 0 otherwise.
                                                if (Evaluate(dbapi, searchService.Value, record, item))
                                                    evaluation = Interlocked.Increment(ref _evaluationCount);
                                            }
                                            finally
                                            {
                                                sw.Stop();
                                                // Items slower than 9 ms get a PERF log line. Faster
                                                // items are not logged.
                                                if (sw.ElapsedMilliseconds > 9) //Above 9ms per item we log performance
                                                    TaskLogger($"[PERF] Overall evaluation took {sw.ElapsedMilliseconds}ms", LogSeverity.Warn);
                                            }

                                            // count is shared by all threads. The status text
                                            // updates whenever the incremented value is a multiple
                                            // of 1000, such as 1000 or 2000. An item that throws
                                            // never reaches this increment.
                                            processCount = Interlocked.Increment(ref count);
                                            if (processCount % 1000 == 0) //Atualiza a cada 1000 regs
                                            {
                                                TaskLogger($"Processed so far: {processCount}/{total}.", LogSeverity.Info);

                                                var statusText = string.Format(L("Ldi.BatchEvaluationTask.StatusText"), processCount, total);
                                                StatusService.SetExecutionStatusText(_tenantId, _executionId, statusText);
                                            }
                                        }
                                        catch (StatusCodeException scex)
                                        {
                                            TaskLogger($"Evaluation failed for person: {item[PersonIdColumnName]}", scex, LogSeverity.Error);
                                        }
                                        catch (Exception exc)
                                        {
                                            TaskLogger($"Evaluation failed for person: {item[PersonIdColumnName]}", exc, LogSeverity.Error);
                                            throw;
                                        }

                                        // Once an incremented count reaches the limit and the
                                        // action is cancel, cts.Cancel stops new items from
                                        // starting. Parallel.ForEach then ends with an
                                        // OperationCanceledException. Items already running finish
                                        // their own work first.
                                        if (_maxMonthlyEvaluationLimit > 0 && evaluation >= _maxMonthlyEvaluationLimit)
                                        {
                                            if ("CancelEvaluationOnLimit".Equals(_maxMonthlyEvaluationAction))
                                                cts.Cancel();
                                        }
                                    }
                                    finally
                                    {
                                        dbapi.CloseConnection();
                                    }
                                }
                            });
                        }
                        catch (AggregateException aex)
                        {
                            throw aex.InnerException;
                        }
                        catch (OperationCanceledException)
                        {
                            //Ignorar pois foi o que passamos para cancelar a avaliação, quando atinge o limite mensal
                            if (_maxMonthlyEvaluationLimit <= 0 || _evaluationCount < _maxMonthlyEvaluationLimit)
                                throw;
                        }
                        finally
                        {
                            // Runs on success and failure alike, so the batch record always
                            // receives the totals reached, with a fresh SqlServerApi on the
                            // tenant's connection.
                            UpdateProcessCount(new SqlServerApi(GetDbConnection(_tenant)), record.Id, _totalPeople, _totalEvaluatedPeople, _totalSkippedPeople);

                            TaskLogger($"Processed: {count}/{total}.", LogSeverity.Info);
                        }
                    }
                    else
                    {
                        TaskLogger("Segment returns no records to evaluate.", LogSeverity.Warn);
                    }

                    //Quando atinge o limite mensal, cancela a avaliação e registra como sucesso apenas para registrar em log.
                    if (_maxMonthlyEvaluationLimit > 0 && _evaluationCount >= _maxMonthlyEvaluationLimit)
                    {
                        if ("CancelEvaluationOnLimit".Equals(_maxMonthlyEvaluationAction))
                        {
                            var msg = string.Format(L("Ldi.BatchEvaluationTask.Notif.MaxMonthlyEvaluationsLimitReached.TaskCanceled"), _batchControlConfig.Name);

                            await RegisterProcessSuccessAsync(record, msg);
                            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                            {
                                NotificationName = "Notification.BackgroundJob",
                                Message = msg,
                                TenantId = _tenantId,
                                UserIds = new[] { _userIdentifier.UserId },
                                Severity = NotificationSeverity.Warn
                            });
                            await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Succeeded, msg);

                            TaskLogger("Task Canceled - " + msg, LogSeverity.Warn);
                            return;
                        }
                        else
                        {
                            var msg = string.Format(L("Ldi.BatchEvaluationTask.Notif.MaxMonthlyEvaluationsLimitReached"), _batchControlConfig.Name);
                            TaskLogger("Limit Reached - " + msg, LogSeverity.Warn);
                            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                            {
                                NotificationName = "Notification.BackgroundJob",
                                Message = msg,
                                TenantId = _tenantId,
                                UserIds = new[] {_userIdentifier.UserId},
                                Severity = NotificationSeverity.Warn
                            });
                        }
                    }

                    // Normal completion: the record is marked Successful with FailureReason
                    // cleared, the execution ends as Succeeded, and a success notification goes to
                    // the user who started it.
                    await RegisterProcessSuccessAsync(record);
                    await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Succeeded);
                    await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = L("Ldi.BatchEvaluationTask.TaskCompleted"),
                        TenantId = _tenantId,
                        UserIds = new[] {_userIdentifier.UserId},
                        Severity = NotificationSeverity.Success
                    });
                }
                catch (ConfigurationException cnfgex)
                {
                    jobException = cnfgex;
                    mode = 1;
                }
                catch (StatusCodeException scex)
                {
                    jobException = scex;
                    mode = 2;
                }
                catch (OperationCanceledException cex)
                {
                    jobException = cex;
                    mode = 3;
                }
                catch (PeltafenComplianceException wsex)
                {
                    jobException = wsex;
                    mode = 4;
                }
                catch (ArgumentException aex)
                {
                    jobException = aex;
                    mode = 5;
                }
                catch (Exception ex)
                {
                    jobException = ex;
                    mode = 6;
                }

                // Modes 1, 2 and 4 append "-> " plus the message to the record's failure reason,
                // end the execution as Failed and notify with that message. Mode 3 records a
                // localized cancellation. Mode 5 leaves the record alone. Modes 5 and 6 guard the
                // status call with their own try, so a failure there still lets the notification
                // go out.
                switch (mode)
                {
                    case 1:
                        var cnfgex = (ConfigurationException)jobException;
                        TaskLogger("LdiBatchEvaluation failed with ConfigurationException", cnfgex, LogSeverity.Error);

                        // RegisterProcessFailureAsync does nothing when record is null, for
                        // example when configuration failed before the record was loaded.
                        await RegisterProcessFailureAsync(record, "-> " + cnfgex.Message);
                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, cnfgex.Message);
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = cnfgex.Message,
                            TenantId = _tenantId,
                            UserIds = new[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Error
                        });
                        break;

                    case 2:
                        var scex = (StatusCodeException)jobException;
                        TaskLogger("LdiBatchEvaluation failed with StatusCodeException", scex, LogSeverity.Error);

                        await RegisterProcessFailureAsync(record, "-> " + scex.Message);
                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, scex.Message);
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = scex.Message,
                            TenantId = _tenantId,
                            UserIds = new[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Error
                        });
                        break;

                    case 3:
                        TaskLogger("LdiBatchEvaluation cancelled", LogSeverity.Warn);

                        await RegisterProcessFailureAsync(record, LS("Agent", "BackgroundJobManagementService.StatusText.TaskState.Cancelled"));
                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Cancelled);

                        // The null-conditional keeps the message buildable when cancellation came
                        // before the configuration was loaded.
                        var msg = string.Format(L("Ldi.BatchEvaluationTask.TaskCancelled"), _batchControlConfig?.Name);
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = msg,
                            TenantId = _tenantId,
                            UserIds = new[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Warn
                        });
                        break;

                    case 4:
                        var wsex = (PeltafenComplianceException)jobException;
                        TaskLogger("LdiBatchEvaluation failed with PeltafenComplianceException", wsex, LogSeverity.Error);

                        await RegisterProcessFailureAsync(record, "-> " + wsex.Message);
                        await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, wsex.Message);
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = wsex.Message,
                            TenantId = _tenantId,
                            UserIds = new[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Error
                        });
                        break;

                    // Argument errors usually come from ProcessArgumentsAndLoadConfigurationAsync,
                    // before a record exists, so only the execution status and a generic localized
                    // notice are written.
                    case 5:
                        var argex = (ArgumentException)jobException;
                        TaskLogger("LdiBatchEvaluation failed with ArgumentException", argex, LogSeverity.Error);
                        try
                        {
                            await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, argex.Message);
                        }
                        catch (Exception exc)
                        {
                            TaskLogger("LdiBatchEvaluation failed to register state", exc, LogSeverity.Error);
                        }

                        var errMsg = LS("Globals", "Msg.BackgroundJobFailedWithArgumentException");
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = errMsg,
                            TenantId = _tenantId,
                            UserIds = new[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Error
                        });
                        break;

                    case 6:
                        var ex = (Exception)jobException;
                        TaskLogger("LdiBatchEvaluation failed", ex, LogSeverity.Error);
                        try
                        {
                            await StatusService.SetExecutionEndAsync(_tenantId, _executionId, TaskState.Failed, ex.Message);
                        }
                        catch (Exception exc)
                        {
                            TaskLogger("LdiBatchEvaluation failed to register state", exc, LogSeverity.Error);
                        }

                        await RegisterProcessFailureAsync(record, "-> " + ex.Message);
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = L("Ldi.BatchEvaluationTask.TaskFailed"),
                            TenantId = _tenantId,
                            UserIds = new[] { _userIdentifier.UserId },
                            Severity = NotificationSeverity.Fatal
                        });
                        break;
                }
            }
            finally
            {
                sw.Stop();
                // Elapsed time is logged as days.hours:minutes:seconds.milliseconds, without zero
                // padding, for example 0.1:5:3.42.
                TaskLogger($"Process completed: {sw.Elapsed.Days}.{sw.Elapsed.Hours}:{sw.Elapsed.Minutes}:{sw.Elapsed.Seconds}.{sw.Elapsed.Milliseconds}", LogSeverity.Info);
            }
        }

        /// <summary>
        /// Finds the record for this execution id, control and tenant, or creates it as Started. It
        /// marks it Running, clears any earlier failure reason and stores a JSON snapshot of the
        /// search configuration. It returns an untracked copy.
        /// </summary>
        private BatchControlRecord GetAndInitializeBatchControlRecord()
        {
            TaskLogger("GetBatchControlRecord - Start", LogSeverity.Info);

            try
            {
                BatchControlRecord record;
                var now = Clock.Now.Truncate();

                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    {
                        using (var ctx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                        {
                            record = ctx.BatchControlRecords.FirstOrDefault(x => x.ExecutionId == _executionId
                                                                              && x.ControlId == _batchControlConfig.Id
                                                                              && x.TenantId == _tenantId);

                            // A missing record means this execution has no stored progress yet.
                            // The new row starts with zero totals and no novelty date.
                            if (record == null)
                            {
                                TaskLogger("Creating BatchControlRecord because it does not exists.", LogSeverity.Warn);

                                ctx.BatchControlRecords.Add(new BatchControlRecord
                                {
                                    ExecutionId = _executionId,
                                    ControlId = _batchControlConfig.Id,
                                    TenantId = _tenantId,
                                    SerializedSearchConfiguration = null,
                                    State = ProcessState.Started,
                                    CreatedBy = _userIdentifier.UserId,
                                    CreatedOnUtc = now,
                                    StartedOnUtc = null,
                                    EnddedAtUtc = null,
                                    FechaNovedad = null,
                                    TotalPeople = 0,
                                    TotalEvaluatedPeople = 0,
                                    TotalSkippedPeople = 0,
                                    FailureReason = null
                                });
                                // Saving and detaching before the re-read makes the query return
                                // the stored row, with its generated Id, as a freshly tracked
                                // entity.
                                ctx.SaveChanges();
                                ctx.DetachAllEntities();

                                record = ctx.BatchControlRecords.FirstOrDefault(x => x.ExecutionId == _executionId
                                                                                  && x.ControlId == _batchControlConfig.Id
                                                                                  && x.TenantId == _tenantId);
                            }

                            // Only the first start of an execution records a ServiceUsage row and
                            // sets StartedOnUtc. Any other state means the execution is being
                            // re-entered and keeps its original start time.
                            if (record.State == ProcessState.Started)
                            {
                                ctx.ServicesUsage.Add(new ServiceUsage
                                {
                                    TenantId = _tenantId,
                                    UserId = _userIdentifier.UserId,
                                    TimestampUtc = now,
                                    Kind = LdiServiceKind.PersonEvaluation,
                                    StatusCode = 200,
                                    Caller = $"{GetType().Name}.GetBatchControlRecord",
                                    TraceId = _executionId,
                                    RemoteIP = "0.0.0.0"
                                });
                                record.StartedOnUtc = now;
                            }
                            else
                            {
                                TaskLogger("Re-entring process for: " + _executionId, LogSeverity.Warn);
                            }

                            record.State = ProcessState.Running;
                            record.FailureReason = null;
                            record.SerializedSearchConfiguration = JsonSerializer.Serialize(_batchSearchConfiguration);
                            ctx.BatchControlRecords.Update(record);
                            ctx.SaveChanges();

                            // The re-read uses AsNoTracking after detaching, so the returned
                            // record is not tied to the context disposed when this method returns.
                            ctx.DetachAllEntities();
                            record = ctx.BatchControlRecords.AsNoTracking().FirstOrDefault(x => x.ExecutionId == _executionId 
                                                                                      && x.ControlId == _batchControlConfig.Id 
                                                                                      && x.TenantId == _tenantId);
                            uow.Complete();

                            return record;
                        }
                    }
                }
            }
            finally
            {
                TaskLogger("GetBatchControlRecord - End", LogSeverity.Info);
            }
        }
        /// <summary>
        /// Asks the search service for the current novelty date of the indexed sources. The value
        /// is compared with each person's CheckedOnFechaNovedad. This one-off service instance is
        /// built without the keep-alive flag.
        /// </summary>
        private async Task<DateTime> GetFechaNovedadAsync()
        {
            TaskLogger("GetFechaNovedadThenRegisterItAsync - Start", LogSeverity.Info);

            try
            {
                var searchService = new ElasticSearchService(Logger, LocalizationManager,
                                                             new ExternalServiceEndpoint
                                                             {
                                                                 BaseUri = _elasticSearchSettings.BaseUri,
                                                                 UserName = _elasticSearchSettings.UserName,
                                                                 Password = _elasticSearchSettings.Password
                                                             },
                                                             _elasticSearchSettings.IndexName, _clientIndexName);
                var result = await searchService.GetFechaNovedadAsync("");
                TaskLogger($"GetFechaNovedadThenRegisterItAsync - Fecha de novedad = {result.FechaNovedad:yyyy-MM-dd}.", LogSeverity.Debug);

                return result.FechaNovedad;
            }
            finally
            {
                TaskLogger("GetFechaNovedadThenRegisterItAsync - End", LogSeverity.Info);
            }
        }
        /// <summary>
        /// Reads every stored match of one evaluation. Values are read by position, so the select
        /// list order must match the ordinals. Columns 9 to 12 may be null, and EvaluationResult is
        /// stored as an enum name. Enum.Parse throws ArgumentException for a name that is not a
        /// member. A zero MatchCount returns an empty array without querying.
        /// </summary>
        private static ICollection<EvaluationMatch> LoadEvaluationMatches(SqlServerApi dbapi,
                                                                          Evaluation evaluation)
        {
            if (evaluation.MatchCount == 0)
                return Array.Empty<EvaluationMatch>();

            var matches = new List<EvaluationMatch>(evaluation.MatchCount);

            using (var cmd = dbapi.CreateCommand(CommandType.Text))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"select [Id]
                                       , [TenantId]
                                       , [EvaluationId]
                                       , [EvaluationResult]
                                       , [Score]
                                       , [IsDocumentMatch]
                                       , [SourceId]
                                       , [SourceKindId]
                                       , [Name]
                                       , [Document]
                                       , [IdTributaria]
                                       , [Labels]
                                       , [SerializedResponseDocument]
                                    from [Ldi].[EvaluationMatch] with (nolock)
                                   where [EvaluationId] = @p_EvaluationId_0";
                cmd.Parameters.Add(new SqlParameter("@p_EvaluationId_0", SqlDbType.BigInt) { Value = evaluation.Id });

                using (var reader = dbapi.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        matches.Add(new EvaluationMatch
                        {
                            Id = reader.GetInt64(0),
                            TenantId = reader.GetInt32(1),
                            EvaluationId = reader.GetInt64(2),
                            EvaluationResult = (EvaluationResultType)Enum.Parse(typeof(EvaluationResultType), reader.GetString(3)),
                            Score = reader.GetInt32(4),
                            IsDocumentMatch = reader.GetBoolean(5),
                            SourceId = reader.GetInt32(6),
                            SourceKindId = reader.GetInt32(7),
                            Name = reader.GetString(8),
                            Document = reader.IsDBNull(9) ? null : reader.GetString(9),
                            IdTributaria = reader.IsDBNull(10) ? null : reader.GetString(10),
                            Labels = reader.IsDBNull(11) ? null : reader.GetString(11),
                            SerializedResponseDocument = reader.IsDBNull(12) ? null : reader.GetString(12)
                        });
                    }
                }
            }

            return matches;
        }
        /// <summary>
        /// Returns the single control record for tenant, person and control, or null. Only the
        /// first row is read. All selected columns are read as non-null, and State is parsed from
        /// its stored enum name.
        /// </summary>
        private static PersonControlRecord LoadPersonControlRecord(SqlServerApi dbapi, long personId, long controlId, int tenantId)
        {
            PersonControlRecord record = null;
            using (var cmd = dbapi.CreateCommand(CommandType.Text))
            {
                cmd.CommandText = @"select [Id]
                                       , [TenantId]
                                       , [PersonId]
                                       , [ControlId]
                                       , [CreatedOnUtc]
                                       , [State]
                                       , [LastEvaluationId]
                                       , [LastExecutionId]
                                       , [LastCheckedOnUtc]
                                       , [CheckedOnFechaNovedad]
                                       , [LastCheckedExecutionId]
                                       , [ProcessCount]
                                    from [Ldi].[PersonControlRecord] with (nolock)
                                   where [TenantId] = @p_tenantId_0 
                                     and [PersonId] = @p_PersonId_1
                                     and [ControlId] = @p_ControlId_2";
                cmd.Parameters.Add(new SqlParameter("@p_tenantId_0", SqlDbType.Int) { Value = tenantId });
                cmd.Parameters.Add(new SqlParameter("@p_PersonId_1", SqlDbType.BigInt) { Value = personId });
                cmd.Parameters.Add(new SqlParameter("@p_ControlId_2", SqlDbType.BigInt) { Value = controlId });

                using (var reader = dbapi.ExecuteReader(cmd))
                {
                    if (reader.Read())
                    {
                        record = new PersonControlRecord
                        {
                            Id = reader.GetInt64(0),
                            TenantId = reader.GetInt32(1),
                            PersonId = reader.GetInt64(2),
                            ControlId = reader.GetInt64(3),
                            CreatedOnUtc = reader.GetDateTime(4),
                            State = (ControlState)Enum.Parse(typeof(ControlState), reader.GetString(5)),
                            LastEvaluationId = reader.GetInt64(6),
                            LastExecutionId = reader.GetString(7),
                            LastCheckedOnUtc = reader.GetDateTime(8),
                            CheckedOnFechaNovedad = reader.GetDateTime(9),
                            LastCheckedExecutionId = reader.GetString(10),
                            ProcessCount = reader.GetInt64(11)
                        };
                    }
                }
            }

            return record;
        }
        /// <summary>
        /// Returns the tail of an Identification's evaluation chain, the row whose NextEvaluationId
        /// is null. Evaluate keeps one such row per Identification by updating the tail when it
        /// inserts a successor. Nullable columns map to null, and the parameter size equals the
        /// identification's length.
        /// </summary>
        private static Evaluation LoadPreviousEvaluationForIdentification(SqlServerApi dbapi, string identification, int tenantId)
        {
            Evaluation evaluation = null;
            using (var cmd = dbapi.CreateCommand(CommandType.Text))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"select [Id]
                                       , [PrevEvaluationId]
                                       , [NextEvaluationId]
                                       , [TenantId]
                                       , [CreatedOnUtc]
                                       , [CreatedById]
                                       , [ServiceKind]
                                       , [Identification]
                                       , [PersonId]
                                       , [SearchedName]
                                       , [SearchedDocument]
                                       , [SearchedIdTributaria]
                                       , [MatchCount]
                                       , [SystemResult]
                                       , [EvaluationResult]
                                       , [EvaluatedById]
                                       , [EvaluatedOnUtc]
                                       , [IncludesOwnSources]
                                    from [Ldi].[Evaluation] with (nolock)
                                   where [TenantId] = @p_tenantId_0
                                     and [Identification] = @p_Identification_1
                                     and [NextEvaluationId] is null";
                cmd.Parameters.Add(new SqlParameter("@p_tenantId_0", SqlDbType.Int) { Value = tenantId });
                cmd.Parameters.Add(new SqlParameter("@p_Identification_1", SqlDbType.NVarChar) { Size = identification.Length, Value = identification });

                using (var reader = dbapi.ExecuteReader(cmd))
                {
                    if (reader.Read())
                    {
                        evaluation = new Evaluation
                        {
                            Id = reader.GetInt64(0),
                            PrevEvaluationId = reader.IsDBNull(1) ? (long?)null : reader.GetInt64(1),
                            NextEvaluationId = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                            TenantId = reader.GetInt32(3),
                            CreatedOnUtc = reader.GetDateTime(4),
                            CreatedById = reader.GetInt64(5),
                            ServiceKind = (LdiServiceKind)Enum.Parse(typeof(LdiServiceKind), reader.GetString(6)),
                            Identification = reader.GetString(7),
                            PersonId = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8),
                            SearchedName = reader.IsDBNull(9) ? null : reader.GetString(9),
                            SearchedDocument = reader.IsDBNull(10) ? null : reader.GetString(10),
                            SearchedIdTributaria = reader.IsDBNull(11) ? null : reader.GetString(11),
                            MatchCount = reader.GetInt32(12),
                            SystemResult = (MatchResult)reader.GetInt32(13),
                            EvaluationResult = (EvaluationResultType)Enum.Parse(typeof(EvaluationResultType), reader.GetString(14)),
                            EvaluatedById = reader.IsDBNull(15) ? (long?)null : reader.GetInt64(15),
                            EvaluatedOnUtc = reader.IsDBNull(16) ? (DateTime?)null : reader.GetDateTime(16),
                            IncludesOwnSources = reader.GetBoolean(17)
                        };
                    }
                }
            }

            return evaluation;
        }
        /// <summary>
        /// Validates the job arguments, then loads everything the run reads from fields. The order
        /// of checks decides which error surfaces first. Missing or invalid arguments throw
        /// ArgumentException (mode 5). Configuration problems throw ConfigurationException (mode
        /// 1). _tenant must be set before _clientIndexName is built from its tenancy name.
        /// </summary>
        private async Task ProcessArgumentsAndLoadConfigurationAsync(JobArgs args)
        {
            var methodName = this.GetMethodName();
            var batchControlConfigId = 0L;

            if (args.TenantId <= 0)
                throw new ArgumentException("Falta args.TenantId!");
            _tenantId = args.TenantId;
            _tenant = GetTenant(_tenantId);

            if (args.User == null)
                throw new ArgumentException("Falta args.User!");
            _userIdentifier = args.User;

            if (string.IsNullOrWhiteSpace(args.ExecutionId))
                throw new ArgumentException("Falta args.ExecutionId");
            _executionId = args.ExecutionId;

            // The config id must be a positive long. "0", "-3" or "abc" all fail with the same
            // message.
            var arg = args.Args.FirstOrDefault(x => x.Name == "BatchControlConfig");
            if (arg == null)
                throw new ArgumentException("Falta arg: BatchControlConfig");
            if (!long.TryParse(arg.Value, out batchControlConfigId) || batchControlConfigId <= 0)
                throw new ArgumentException("Invalid arg: BatchControlConfig");

            WriteLogHeader(args, _executionId, TaskName, L("Ldi.BatchEvaluationTask.FriendlyName"), L("Ldi.BatchEvaluationTask.Description"));

            using (var uow = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                {
                    using (var context = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        using (context.AbpSession.Use(_tenantId, _userIdentifier.UserId))
                        {
                            try
                            {
                                // Loaded untracked with its search configuration, and limited to
                                // this tenant, so a config id from another tenant reads as not
                                // found.
                                var config = await context.BatchControlConfigs
                                                          .AsNoTracking()
                                                          .Include(x => x.SearchConfiguration)
                                                          .FirstOrDefaultAsync(x => x.Id == batchControlConfigId && x.TenantId == _tenantId);
                                if (config == null)
                                    throw new ConfigurationException($"{L("Ldi.BatchEvaluationTask.Error.BatchControlConfigNotFound")} BatchControlConfig.Id = {batchControlConfigId}", methodName);
                                _batchControlConfig = _objectMapper.Map<BatchControlConfigDto>(config);
                                
                                var keepAliveTcpConnection = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.KeepAliveTcpConnection");
                                // Any value that does not parse as a bool, including a missing
                                // setting, turns keep-alive off.
                                var keepAlive = bool.TryParse(keepAliveTcpConnection, out var x1) && x1;
                                
                                // fallbackToDefault false means only explicitly stored application
                                // values count. Each of the four settings is then required to be
                                // non-blank.
                                _elasticSearchSettings = new Settings.ElasticSeachSettings
                                                         {
                                                             BaseUri = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.Endpoint", fallbackToDefault: false),
                                                             UserName = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.UserName", fallbackToDefault: false),
                                                             Password = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.Password", fallbackToDefault: false),
                                                             IndexName = await SettingManager.GetSettingValueForApplicationAsync("Ldi.ES.IndexName", fallbackToDefault: false),
                                                             KeepAliveTcpConnection = keepAlive
                                                         };

                                if (string.IsNullOrWhiteSpace(_elasticSearchSettings.BaseUri))
                                    throw new ConfigurationException("Missing setting: Ldi.ES.Endpoint", methodName);
                                if (string.IsNullOrWhiteSpace(_elasticSearchSettings.UserName))
                                    throw new ConfigurationException("Missing setting: Ldi.ES.UserName", methodName);
                                if (string.IsNullOrWhiteSpace(_elasticSearchSettings.Password))
                                    throw new ConfigurationException("Missing setting: Ldi.ES.Password", methodName);
                                if (string.IsNullOrWhiteSpace(_elasticSearchSettings.IndexName))
                                    throw new ConfigurationException("Missing setting: Ldi.ES.IndexName", methodName);

                                // Candidate sources are enabled ones, shared (TenantId 0) or owned
                                // by this tenant, excluding CLIENT_OWN_SOURCE.
                                var sources = await context.HostSources
                                                           .AsNoTracking()
                                                           .Include(x => x.Kind)
                                                           .Where(x => x.IsEnabled
                                                                    && x.Name != "CLIENT_OWN_SOURCE" //Esta fonte não se deve u istrar no evalute, pois é especial!
                                                                    && (x.TenantId == 0 || x.TenantId == _tenantId))
                                                           .ToListAsync();

                                // A source with a RequiredFeature stays available only if that
                                // feature is enabled for the tenant.
                                var availSources = sources.Where(x => string.IsNullOrWhiteSpace(x.RequiredFeature) ||
                                                                      _featureChecker.IsEnabled(_tenantId, x.RequiredFeature)).ToList();
                                // Keeps the configured sources whose name is available and whose
                                // kind code is not "NOT". If none remain, the run fails with a
                                // configuration error.
                                var searchSources = _batchControlConfig.SearchConfiguration.Sources.Where(x => x.Kind.Code != "NOT" && availSources.Any(y => y.Name == x.Name)).ToArray();
                                if (!searchSources.Any())
                                    throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.InvalidSearchConfigurationSources"), methodName);

                                _batchSearchConfiguration = new BatchSearchConfiguration
                                {
                                    SegmentName = _batchControlConfig.SegmentName,
                                    ConfigurationName = _batchControlConfig.SearchConfiguration.Name,
                                    FactorSimilitud = _batchControlConfig.SearchConfiguration.FactorSimilitud,
                                    FactorSimilitudInverso = _batchControlConfig.SearchConfiguration.FactorSimilitudInverso,
                                    RequireNameAndDocument = _batchControlConfig.SearchConfiguration.RequireNameAndDocument,
                                    Sources = searchSources,
                                };

                                // RequireNameAndDocument needs name search plus at least one of
                                // document or tax-id search. Name plus document passes. Document
                                // plus tax id without name fails.
                                if (_batchControlConfig.SearchConfiguration.RequireNameAndDocument)
                                {
                                    if (!(_batchControlConfig.SearchDocument || _batchControlConfig.SearchIdTributaria)
                                     || !(_batchControlConfig.SearchName))
                                    {
                                        throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.InvalidRequireNameAndDocumentOptions"), methodName);
                                    }
                                }

                                _clientIndexName = $"ldi_{_tenant.TenancyName.ToLower()}";

                                var segmentService = new SegmentDiscoverer();
                                var segment = await segmentService.FindAsync(_tenantId, _batchControlConfig.SegmentName);
                                _segment = segment;
                                if (_segment == null)
                                    throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.SegmentNotFound") + " SegmentName = " + _batchControlConfig.SegmentName, methodName);
                                
                                // The pattern !Columns?.Any(...) ?? false throws only when a
                                // column list exists and lacks the name. A null column list skips
                                // every one of these checks.
                                if (!_segment.Statement.Columns?.Any(x => x.Name == PersonIdColumnName) ?? false)
                                    throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.SegmentColumnNotFound") + " ColumnName = PersonId", methodName);

                                if (!_segment.Statement.Columns?.Any(x => x.Name == NameColumnName) ?? false)
                                    throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.SegmentColumnNotFound") + " ColumnName = Name", methodName);

                                if (!_segment.Statement.Columns?.Any(x => x.Name == IdentificationColumnName) ?? false)
                                    throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.SegmentColumnNotFound") + " ColumnName = Identification", methodName);

                                if (!_segment.Statement.Columns?.Any(x => x.Name == IdTributariaColumnName) ?? false)
                                    throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.SegmentColumnNotFound") + " ColumnName = IdTributaria", methodName);

                                if (!_segment.Statement.Columns?.Any(x => x.Name == LastModificationTimeColumnName) ?? false)
                                    throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.SegmentColumnNotFound") + " ColumnName = LastModificationTime", methodName);

                                if (!_segment.Statement.Columns?.Any(x => x.Name == IsDeletedColumnName) ?? false)
                                    throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.SegmentColumnNotFound") + " ColumnName = IsDeleted", methodName);

                                // With alerts enabled, a name, a workflow id and at least one
                                // source-kind code are required. The workflow must exist and be
                                // valid for start.
                                if (_batchControlConfig.SourceKindAlertConfiguration != null && _batchControlConfig.SourceKindAlertConfiguration.IsEnabled)
                                {
                                    if (string.IsNullOrWhiteSpace(_batchControlConfig.SourceKindAlertConfiguration.Name))
                                        throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.MissingAlertName"), methodName);

                                    if (string.IsNullOrWhiteSpace(_batchControlConfig.SourceKindAlertConfiguration.WorkflowId))
                                        throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.MissingWorkflowId"), methodName);

                                    if (_batchControlConfig.SourceKindAlertConfiguration?.SourceKindCodes.Length == 0)
                                        throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.MissingSourceKindCodes"), methodName);

                                    _workflowDefinitionInfo = _workflowService.GetDefinitionById(_tenantId,
                                                                                                 _batchControlConfig.SourceKindAlertConfiguration.WorkflowId);
                                    if (_workflowDefinitionInfo == null || !_workflowService.IsValidForStart(_workflowDefinitionInfo))
                                        throw new ConfigurationException(L("Ldi.BatchEvaluationTask.Error.InvalidWorkflow"), methodName);
                                }

                                // Both values come from tenant features. A limit that does not
                                // parse leaves _maxMonthlyEvaluationLimit at 0, which disables the
                                // limit checks.
                                _maxMonthlyEvaluationAction = await _featureChecker.GetValueAsync(_tenantId, "Ldi.Limits.MaxMonthlyEvaluationsAction");
                                if (int.TryParse(await _featureChecker.GetValueAsync(_tenantId, "Ldi.Limits.MaxMonthlyEvaluationsLimit"), out var limit))
                                    _maxMonthlyEvaluationLimit = limit;
                                if (_maxMonthlyEvaluationLimit > 0)
                                {
                                    // The window runs from the first of this month at 00:00:00 to
                                    // one second before the next month. Skips do not move
                                    // LastCheckedOnUtc, so it counts this control's people whose
                                    // last real evaluation fell in the current month.
                                    var f = new DateTime(Clock.Now.Year, Clock.Now.Month, 1);
                                    var t = f.AddMonths(1).AddSeconds(-1);
                                    _evaluationCount = await context.PersonControlRecords.CountAsync(x => x.LastCheckedOnUtc >= f
                                                                                                       && x.LastCheckedOnUtc <= t
                                                                                                       && x.ControlId == _batchControlConfig.Id);
                                }
                            }
                            finally
                            {
                                uow.Complete();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Marks the record Failed and appends the reason on a new line. An earlier reason "A"
        /// followed by "-&gt; B" yields "A", a line break, then "-&gt; B" with its own line break.
        /// A null record makes this a no-op, and a record missing from the database throws.
        /// </summary>
        private async Task RegisterProcessFailureAsync(BatchControlRecord record, string failureReason)
        {
            if (record == null)
                return;

            TaskLogger("RegisterProcessFailureAsync - Start", LogSeverity.Info);
            try
            {
                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    {
                        using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                        {
                            var toUpdate = await cntx.BatchControlRecords.FirstOrDefaultAsync(x => x.Id == record.Id);
                            if (toUpdate == null) throw new PeltafenComplianceException($"BatchControlRecord: {record.Id} not found!", this.GetMethodName());

                            var sb = new StringBuilder(toUpdate.FailureReason ?? string.Empty);
                            sb.AppendLine(failureReason);

                            toUpdate.State = ProcessState.Failed;
                            toUpdate.FailureReason = sb.ToString();

                            cntx.BatchControlRecords.Update(toUpdate);
                            await uow.CompleteAsync();
                        }
                    }
                }
            }
            finally
            {
                TaskLogger("RegisterProcessFailureAsync - End", LogSeverity.Info);
            }
        }
        /// <summary>
        /// Marks the record Successful with an end time. The optional text lands in FailureReason
        /// and is used for the limit-reached message. Omitting it clears any earlier reason.
        /// </summary>
        private async Task RegisterProcessSuccessAsync(BatchControlRecord record, string failureReason = null)
        {
            if (record == null)
                return;

            TaskLogger("RegisterProcessSuccessAsync - Start", LogSeverity.Info);
            try
            {
                using (var uow = UnitOfWorkManager.Begin())
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    {
                        using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                        {
                            var toUpdate = await cntx.BatchControlRecords.FirstOrDefaultAsync(x => x.Id == record.Id);
                            if (toUpdate == null) throw new PeltafenComplianceException($"BatchControlRecord: {record.Id} not found!", this.GetMethodName());

                            toUpdate.State = ProcessState.Successful;
                            toUpdate.EnddedAtUtc = Clock.Now.Truncate();
                            toUpdate.FailureReason = failureReason;

                            cntx.BatchControlRecords.Update(toUpdate);
                            await uow.CompleteAsync();
                        }
                    }
                }
            }
            finally
            {
                TaskLogger("RegisterProcessSuccessAsync - End", LogSeverity.Info);
            }
        }
        /// <summary>
        /// Runs in a RequiresNew unit of work, so the novelty date is committed on its own, whether
        /// or not the evaluations that follow succeed.
        /// </summary>
        private void UpdateFechaNovedad(BatchControlRecord record)
        {
            TaskLogger("UpdateFechaNovedad - START", LogSeverity.Info);
            try
            {
                using (var uow = UnitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
                {
                    using (UnitOfWorkManager.Current.SetTenantId(_tenantId))
                    {
                        using (var ctx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                        {
                            var entity = ctx.BatchControlRecords.FirstOrDefault(x => x.Id == record.Id);
                            if (entity == null)
                                throw new PeltafenComplianceException("Unable to find batch control record for update: FechaNovedad.");

                            entity.FechaNovedad = record.FechaNovedad;
                            ctx.SaveChanges();

                            uow.Complete();
                        }
                    }
                }
            }
            finally
            {
                TaskLogger("UpdateFechaNovedad - END", LogSeverity.Info);
            }
        }
        /// <summary>
        /// Overwrites the three totals of the batch record. ExecuteAsync calls it once, after the
        /// parallel loop, with the counters accumulated through Interlocked.
        /// </summary>
        private void UpdateProcessCount(SqlServerApi dbapi, long id, int totalPeople, int totalEvaluatedPeople, int totalSkippedPeople)
        {
            var update = new UpdateStatement(new DatabaseObject("Ldi", "BatchControlRecord"));
            update.Columns.Add(new SetColumn("TotalPeople", DataType.Int, totalPeople));
            update.Columns.Add(new SetColumn("TotalSkippedPeople", DataType.Int, totalSkippedPeople));
            update.Columns.Add(new SetColumn("TotalEvaluatedPeople", DataType.Int, totalEvaluatedPeople));

            update.WhereConditions.Add(new SearchCondition(
                new ValuePredicate(new PredicateColumn("Id"), ComparisonOperator.Equal, id)));

            using (var cmd = dbapi.UpdateCmdBuilder.BuildCommand(update))
            {
                TaskLogger(cmd, "Updating process count...", LogSeverity.Debug);

                dbapi.ExecuteNonQuery(cmd);
            }
        }
    }
}
