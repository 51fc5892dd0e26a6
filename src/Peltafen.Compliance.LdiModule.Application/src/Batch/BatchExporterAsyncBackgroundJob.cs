/*
 * Exports the people checked in one batch control run to a CSV or Excel file, stores it as a
 * binary object, and notifies the requesting user with a download link. ExecuteAsync loads the
 * batch record and picks an export configuration, either a stored one or the built-in default. It
 * then builds a query of person control records and streams rows to the chosen exporter through
 * EnumerateData, which builds each row with BuildEvaluationModel. The column keys of the default
 * configuration and the keys the row models fill must stay identical. When the record,
 * configuration or data is missing, or an exception is thrown, the user gets a warning
 * notification instead of a file.
 */
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Uow;
using Abp.Linq.Extensions;
using Abp.Logging;
using Abp.Notifications;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Export;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Notifications.Dto;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.People;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.LdiModule.Batch
{
    /// <summary>
    /// Registered as transient, so each resolution gets its own instance; the _tenant value it uses
    /// is assigned at the start of each ExecuteAsync run.
    /// </summary>
    public class BatchExporterAsyncBackgroundJob : AgentAsyncBackgroundJobBase<BatchExporterArgs>, ITransientDependency
    {
        private readonly IBinaryObjectManager _binaryObjectManager;

        public BatchExporterAsyncBackgroundJob(IBinaryObjectManager binaryObjectManager)
        {
            // Every L(...) call in this class, including column headers and notification messages,
            // resolves its key against the "Ldi" localization source.
            LocalizationSourceName = "Ldi";

            // Used once per successful run to persist the generated file bytes so the download URL
            // can reference them by id.
            _binaryObjectManager = binaryObjectManager;
        }

        /// <summary>
        /// Builds a new instance on every call, so each caller can change it without affecting
        /// others; it is both the fallback configuration and the argument passed when a stored
        /// configuration is deserialized.
        /// </summary>
        private BatchControlExportConfiguration BuildDefaultExportConfiguration()
        {
            // Pipe-separated CSV with 28 columns; each column's key must match a key set on the
            // row models, its header is the localized text for that same key, and date columns
            // carry a format pattern as the third argument while all others pass null.
            var configuration = new BatchControlExportConfiguration
            {
                Separator = "|",
                FileType = ExportFileType.CSV,
                Columns = new OutputColumnCollection
                {
                    new OutputColumn("BatchControlReport.Person.LastEvaluation.Id", L("BatchControlReport.Person.LastEvaluation.Id"), null),
                    new OutputColumn("BatchControlReport.Person.LastEvaluation.SearchedName", L("BatchControlReport.Person.LastEvaluation.SearchedName"), null),
                    new OutputColumn("BatchControlReport.Person.LastEvaluation.SearchedIdTributaria", L("BatchControlReport.Person.LastEvaluation.SearchedIdTributaria"), null),
                    new OutputColumn("BatchControlReport.Person.LastEvaluation.SearchedDocument", L("BatchControlReport.Person.LastEvaluation.SearchedDocument"), null),
                    new OutputColumn("BatchControlReport.Person.IdentificationType.Name", L("BatchControlReport.Person.IdentificationType.Name"), null),
                    new OutputColumn("BatchControlReport.Person.LastModificationTime", L("BatchControlReport.Person.LastModificationTime"), "dd/MM/yyyy HH:mm:ss"),
                    new OutputColumn("BatchControlReport.Person.CreationTime", L("BatchControlReport.Person.CreationTime"), "dd/MM/yyyy HH:mm:ss"),
                    new OutputColumn("BatchControlReport.Person.ProcessCount", L("BatchControlReport.Person.ProcessCount"), null),
                    new OutputColumn("BatchControlReport.Person.State", L("BatchControlReport.Person.State"), null),
                    new OutputColumn("BatchControlReport.SystemResult", L("BatchControlReport.SystemResult"), null),
                    new OutputColumn("BatchControlReport.MatchCount", L("BatchControlReport.MatchCount"), null),
                    new OutputColumn("BatchControlReport.BatchControlRecord.CreatedOnUtc", L("BatchControlReport.BatchControlRecord.CreatedOnUtc"), "dd/MM/yyyy HH:mm:ss"),
                    new OutputColumn("BatchControlReport.Person.LastCheckedOnUtc", L("BatchControlReport.Person.LastCheckedOnUtc"), "dd/MM/yyyy HH:mm:ss"),
                    new OutputColumn("BatchControlReport.Person.CheckedOnFechaNovedad", L("BatchControlReport.Person.CheckedOnFechaNovedad"), "dd/MM/yyyy"),
                    new OutputColumn("BatchControlReport.Match.Id", L("BatchControlReport.Match.Id"), null),
                    new OutputColumn("BatchControlReport.Match.Score", L("BatchControlReport.Match.Score"), null),
                    new OutputColumn("BatchControlReport.Match.Source.Name", L("BatchControlReport.Match.Source.Name"), null),
                    new OutputColumn("BatchControlReport.Match.Source.Kind.Code", L("BatchControlReport.Match.Source.Kind.Code"), null),
                    new OutputColumn("BatchControlReport.Hit.SdnId", L("BatchControlReport.Hit.SdnId"), null),
                    new OutputColumn("BatchControlReport.Match.Name", L("BatchControlReport.Match.Name"), null),
                    new OutputColumn("BatchControlReport.Match.IdTributaria", L("BatchControlReport.Match.IdTributaria"), null),
                    new OutputColumn("BatchControlReport.Match.Document", L("BatchControlReport.Match.Document"), null),
                    new OutputColumn("BatchControlReport.Hit.Pais", L("BatchControlReport.Hit.Pais"), null),
                    new OutputColumn("BatchControlReport.Hit.Institucion", L("BatchControlReport.Hit.Institucion"), null),
                    new OutputColumn("BatchControlReport.Hit.Cargo", L("BatchControlReport.Hit.Cargo"), null),
                    new OutputColumn("BatchControlReport.Hit.Relacion", L("BatchControlReport.Hit.Relacion"), null),
                    new OutputColumn("BatchControlReport.Hit.Domicilio", L("BatchControlReport.Hit.Domicilio"), null),
                    new OutputColumn("BatchControlReport.Hit.Url", L("BatchControlReport.Hit.Url"), null)
                }
            };

            return configuration;
        }

        /// <summary>
        /// Produces one row holding only person and evaluation values, with every match and hit
        /// column set to null; it dereferences LastEvaluation, Person and
        /// Person.IdentificationType, so the query must load those navigations.
        /// </summary>
        private IDataModel BuildEvaluationModel(PersonControlRecord person)
        {
            // Maps the result to a number: NoMatchesAfterFiltering gives 1, ProfilesOnly gives 2,
            // and any other value, including results not named here, gives 3.
            var searchResult = person.LastEvaluation.SystemResult == MatchResult.NoMatchesAfterFiltering ? 1 : person.LastEvaluation.SystemResult == MatchResult.ProfilesOnly ? 2 : 3;

            // Every default column key is present, so a row that never receives match data still
            // exports empty cells rather than missing keys; CreatedOnUtc is left null for the
            // caller to fill.
            var model = new LooseDataModel
            {
                ["BatchControlReport.Person.LastEvaluation.Id"] = person.LastEvaluation.Id,
                ["BatchControlReport.Person.LastEvaluation.SearchedName"] = person.LastEvaluation.SearchedName,
                ["BatchControlReport.Person.LastEvaluation.SearchedIdTributaria"] = person.LastEvaluation.SearchedIdTributaria,
                ["BatchControlReport.Person.LastEvaluation.SearchedDocument"] = person.LastEvaluation.SearchedDocument,
                ["BatchControlReport.Person.IdentificationType.Name"] = person.Person.IdentificationType.Name,
                ["BatchControlReport.Person.LastModificationTime"] = person.Person.LastModificationTime,
                ["BatchControlReport.Person.CreationTime"] = person.Person.CreationTime,
                ["BatchControlReport.Person.ProcessCount"] = person.ProcessCount,
                ["BatchControlReport.Person.State"] = L("Ldi.ControlState." + Enum.GetName(typeof(ControlState), person.State)),
                ["BatchControlReport.SystemResult"] = searchResult,
                ["BatchControlReport.MatchCount"] = person.LastEvaluation.MatchCount,
                ["BatchControlReport.BatchControlRecord.CreatedOnUtc"] = null,
                ["BatchControlReport.Person.LastCheckedOnUtc"] = person.LastCheckedOnUtc,
                ["BatchControlReport.Person.CheckedOnFechaNovedad"] = person.CheckedOnFechaNovedad,
                ["BatchControlReport.Match.Id"] = null,
                ["BatchControlReport.Match.Score"] = null,
                ["BatchControlReport.Match.Source.Name"] = null,
                ["BatchControlReport.Match.Source.Kind.Code"] = null,
                ["BatchControlReport.Hit.SdnId"] = null,
                ["BatchControlReport.Match.Name"] = null,
                ["BatchControlReport.Match.IdTributaria"] = null,
                ["BatchControlReport.Match.Document"] = null,
                ["BatchControlReport.Hit.Pais"] = null,
                ["BatchControlReport.Hit.Institucion"] = null,
                ["BatchControlReport.Hit.Cargo"] = null,
                ["BatchControlReport.Hit.Relacion"] = null,
                ["BatchControlReport.Hit.Domicilio"] = null,
                ["BatchControlReport.Hit.Url"] = null
            };

            return model;
        }

        /// <summary>
        /// Lazy iterator: the database query runs only when the exporter starts enumerating, and
        /// rows are produced one at a time as the exporter pulls them, so the full result is never
        /// materialized here.
        /// </summary>
        private IEnumerable<IDataModel> EnumerateData(BatchControlExportConfiguration configuration, IQueryable<PersonControlRecord> people, DateTime processDate)
        {
            // Declared outside the loop and reassigned per match; each yielded model is still a
            // separate instance because BuildEvaluationModel creates a new one every time.
            IDataModel model;
            Hit hit;

            foreach (var person in people)
            {
                // EvaluationOnly forces one row per person; otherwise a person with an empty match
                // list gets one row. Example: with three matches and EvaluationOnly false the else
                // branch yields three rows, and with EvaluationOnly true only one. A person whose
                // Matches is null satisfies neither condition and yields no row.
                if (configuration.EvaluationOnly || person.LastEvaluation.Matches?.Count == 0)
                {
                    var evaluationModel = BuildEvaluationModel(person);
                    // Every row of the export carries the batch record's creation time, not the
                    // time the row was evaluated.
                    evaluationModel["BatchControlReport.BatchControlRecord.CreatedOnUtc"] = processDate;

                    yield return evaluationModel;
                }
                else if (person.LastEvaluation.Matches?.Count > 0)
                {
                    // One row per match: person fields repeat on each row, and the match and hit
                    // columns are filled in.
                    foreach (var match in person.LastEvaluation.Matches)
                    {
                        model = BuildEvaluationModel(person);
                        // The hit details come from the match's stored JSON response, read with
                        // default System.Text.Json options, so property names must match the Hit
                        // type's names exactly.
                        hit = JsonSerializer.Deserialize<Hit>(match.SerializedResponseDocument);

                        model["BatchControlReport.Match.Id"] = match.Id;
                        model["BatchControlReport.Match.Score"] = match.Score;
                        model["BatchControlReport.Match.Source.Name"] = match.Source.Name;
                        model["BatchControlReport.Match.Source.Kind.Code"] = match.Source.Kind.Code;
                        model["BatchControlReport.Hit.SdnId"] = hit.SdnId;
                        model["BatchControlReport.Match.Name"] = match.Name;
                        model["BatchControlReport.Match.IdTributaria"] = match.IdTributaria;
                        model["BatchControlReport.Match.Document"] = match.Document;
                        model["BatchControlReport.Hit.Pais"] = hit.Pais;
                        model["BatchControlReport.Hit.Institucion"] = hit.Institucion;
                        model["BatchControlReport.Hit.Cargo"] = hit.Cargo;
                        model["BatchControlReport.Hit.Relacion"] = hit.Relacion;
                        model["BatchControlReport.Hit.Domicilio"] = hit.Domicilio;
                        model["BatchControlReport.Hit.Url"] = hit.Url;
                        // Set last so that the processDate overrides the null placed in this
                        // column by BuildEvaluationModel.
                        model["BatchControlReport.BatchControlRecord.CreatedOnUtc"] = processDate;

                        yield return model;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole export inside one unit of work scoped to the argument tenant; every exit
        /// path, including early returns and caught failures, passes through the finally block that
        /// completes it.
        /// </summary>
        public override async Task ExecuteAsync(BatchExporterArgs args)
        {
            // Resolved before the try block so the notifications sent from the catch block can
            // still address the tenant.
            _tenant = GetTenant(args.TenantId);

            // Two contexts are used: cntx comes from the unit of work with the tenant filter set
            // and reads configuration data, while reader is a separate context obtained for the
            // tenant and runs the large person query; the usings dispose them in reverse order.
            using (var uow = UnitOfWorkManager.Begin())
            using (UnitOfWorkManager.Current.SetTenantId(args.TenantId))
            using (var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
            using (var reader = GetDbContext(_tenant))
            {
                try
                {
                    // A timeout of zero removes the command time limit on the reader context, so
                    // the long-running person export query is not cut off.
                    reader.Database.SetCommandTimeout(0);

                    // Matched on both id and tenant, so a batch id from another tenant behaves as
                    // not found.
                    var process = await cntx.BatchControlRecords
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == args.BatchControlRecordId && x.TenantId == args.TenantId);
                    
                    // The user is told the batch record does not exist and the job stops; the
                    // finally block still completes the unit of work.
                    if (process == null)
                    {
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = L("Ldi.BatchControlRecord.NotFound"),
                            TenantId = _tenant.Id,
                            UserIds = new[] { args.User.UserId },                            
                            Severity = NotificationSeverity.Warn
                        });

                        return;
                    }

                    BatchControlExportConfiguration configuration;

                    string fileName;

                    // A positive id selects a stored configuration; zero or a negative id falls
                    // back to the built-in default.
                    if (args.ExportConfigurationId > 0)
                    {
                        // The stored configuration must belong to the same tenant and have the
                        // batch export configuration type, otherwise it counts as not found.
                        var exportConfigurationRecord = await cntx.ExportConfigurations
                            .AsNoTracking()
                            .FirstOrDefaultAsync(x => x.Id == args.ExportConfigurationId && x.TenantId == args.TenantId && x.ExportConfigurationType == "Ldi.Batch.ExportConfigurationType");

                        if (exportConfigurationRecord == null)
                        {
                            await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                            {
                                NotificationName = "Notification.BackgroundJob",
                                Message = L("Ldi.BatchControlExportConfiguration.NotFound"),
                                TenantId = _tenant.Id,
                                UserIds = new[] { args.User.UserId },
                                Severity = NotificationSeverity.Warn
                            });

                            return;
                        }

                        var options = new JsonSerializerOptions();
                        options.Converters.Add(new JsonStringEnumConverter());
                        // The stored JSON becomes the configuration used for the rest of the run,
                        // with the default configuration supplied to the extension method.
                        configuration = exportConfigurationRecord.SerializedExportConfiguration.DeserializeFromJson<BatchControlExportConfiguration>(BuildDefaultExportConfiguration());

                        // Named after the slug of the stored configuration's name plus the batch
                        // creation time, formatted with underscores instead of colons in the time
                        // part; the extension is .csv for CSV and .xlsx for any other file type.
                        fileName = configuration.FileType == ExportFileType.CSV ? $"{exportConfigurationRecord.Name.ToSlug()}_{process.CreatedOnUtc:yyyy-MM-ddTHH_mm_ss}.csv" : $"{exportConfigurationRecord.Name.ToSlug()}_{process.CreatedOnUtc:yyyy-MM-ddTHH_mm_ss}.xlsx";
                    }
                    else
                    {
                        configuration = BuildDefaultExportConfiguration();
                        // Default exports use the fixed prefix Batch_ with the same timestamp and
                        // extension rules.
                        fileName = configuration.FileType == ExportFileType.CSV ? $"Batch_{process.CreatedOnUtc:yyyy-MM-ddTHH_mm_ss}.csv" : $"Batch_{process.CreatedOnUtc:yyyy-MM-ddTHH_mm_ss}.xlsx";
                    }

                    IQueryable<PersonControlRecord> query;

                    // Both branches load the same navigations: Person with IdentificationType, and
                    // LastEvaluation with Matches, their Source and its Kind, which covers
                    // everything the row builders dereference. This branch adds a filter keeping
                    // only records whose last evaluation has at least one match.
                    if (configuration.EvaluationsWithMatchesOnly)
                    {
                        query = reader.PersonControlRecords
                            .AsNoTracking()
                            .Include(pcr => pcr.Person)
                            .ThenInclude(p => p.IdentificationType)
                            .Include(pcr => pcr.LastEvaluation)
                            .ThenInclude(evl => evl.Matches)
                            .ThenInclude(match => match.Source)
                            .ThenInclude(source => source.Kind)
                            .Where(pcr => pcr.LastEvaluation.MatchCount > 0)
                            .WhereIf(configuration.ExportAllPeople, pcr => pcr.ControlId == process.ControlId)
                            .WhereIf(!configuration.ExportAllPeople, pcr => pcr.LastCheckedExecutionId == process.ExecutionId);
                    }
                    else
                    {
                        // Exactly one of the two WhereIf filters applies: ExportAllPeople takes
                        // every record of the batch's control, otherwise only records last checked
                        // in this batch's execution.
                        query = reader.PersonControlRecords
                            .AsNoTracking()
                            .Include(pcr => pcr.Person)
                            .ThenInclude(p => p.IdentificationType)
                            .Include(pcr => pcr.LastEvaluation)
                            .ThenInclude(evl => evl.Matches)
                            .ThenInclude(match => match.Source)
                            .ThenInclude(source => source.Kind)
                            .WhereIf(configuration.ExportAllPeople, pcr => pcr.ControlId == process.ControlId)
                            .WhereIf(!configuration.ExportAllPeople, pcr => pcr.LastCheckedExecutionId == process.ExecutionId);
                    }

                    // Any() runs its own existence query; the export then enumerates the query
                    // again, so the data is read twice.
                    if (query.Any())
                    {
                        string contentType;
                        byte[] byteArray;

                        // CSV produces text/csv; every other file type goes through the Excel
                        // exporter and gets the spreadsheet content type.
                        if (configuration.FileType == ExportFileType.CSV)
                        {
                            contentType = "text/csv";
                            byteArray = new CsvExporter()
                                .Export(configuration, EnumerateData(configuration, query, process.CreatedOnUtc));
                        }
                        else
                        {
                            contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                            byteArray = new ExcelExporter(LocalizationManager)
                                .Export(configuration, EnumerateData(configuration, query, process.CreatedOnUtc));
                        }                        

                        // The stored file expires at the start of the current day plus the
                        // configured notification attachment expiration, not at the current time
                        // plus that span.
                        var binobj = new BinaryObject(args.TenantId, byteArray, fileName, Clock.Now.Date.Add(AppConsts.NotificationAttachmentExpiration));

                        await _binaryObjectManager.SaveAsync(binobj);

                        // The id and file name are escaped because they are placed in a query
                        // string; the escaped file name replaces the original, so nothing after
                        // this line should use fileName as a plain name.
                        var fileId = Uri.EscapeDataString(binobj.Id.ToString());
                        fileName  = Uri.EscapeDataString(fileName);
                        var url = "/File/DownloadBinaryFile?id=" + fileId + "&contentType=" + contentType + "&fileName=" + fileName;

                        // Only the success notification carries a DownloadUrl, pointing at the
                        // stored binary object.
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",
                            Message = L("Ldi.BatchControlExporter.DownloadNotificationMessage"),
                            DownloadUrl = url,
                            TenantId = _tenant.Id,
                            UserIds = new[] { args.User.UserId },
                            Severity = NotificationSeverity.Success
                        });
                    }
                    else
                    {
                        // Reached when the filters leave no person records, for example when
                        // EvaluationsWithMatchesOnly is set and no record in scope has a match.
                        await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                        {
                            NotificationName = "Notification.BackgroundJob",                            
                            Message = L("Ldi.BatchcontrolExporter.NoDataAvailable"),
                            TenantId = _tenant.Id,
                            UserIds = new[] { args.User.UserId },                            
                            Severity = NotificationSeverity.Warn
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the try block is logged and turned into a warning
                    // notification. It is not rethrown, so ExecuteAsync ends normally even though
                    // the export failed.
                    TaskLogger("BatchExporterAsyncBackgroundJob failed!", ex, LogSeverity.Error);

                    await DispatchNotificationAsync(_tenant, new WorkerNotificationData
                    {
                        NotificationName = "Notification.BackgroundJob",
                        Message = L("Ldi.BatchControlExporter.Failed"),                        
                        TenantId = _tenant.Id,
                        UserIds = new[] { args.User.UserId },                        
                        Severity = NotificationSeverity.Warn
                    });
                }
                finally
                {
                    // Completing in finally commits whatever the unit of work holds on every path,
                    // including after the early returns and after a caught failure.
                    await uow.CompleteAsync();
                }
            }
        }
    }
}
