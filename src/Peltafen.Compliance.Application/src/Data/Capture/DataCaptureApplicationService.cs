/*
 * Manages a tenant's data import configurations of two kinds, API and plain text, with create,
 * update, list and delete operations, each limited to the current tenant. A save first checks that
 * the name is unique within its kind, then writes the configuration, then adds any new column
 * option mappings, and commits all of it with one SaveChangesAsync. A plain-text save then hands
 * the stored record to ImportServiceJobLauncher for scheduling. Repositories are found through
 * RepositoryDiscoverer, and column options come from the first registered IRepositoryServices that
 * claims the repository. For API configurations it also builds a sample JSON body and a PDF guide,
 * stores the bytes in the temp file cache and returns a FileDto whose token names them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// Runs only on the tenant side, and every method needs both the "Data" and "Data.Capture"
    /// permissions, because RequireAllPermissions is set. Methods marked with "Data.Capture.Import"
    /// need that permission as well.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Data", "Data.Capture", RequireAllPermissions = true)]
    public class DataCaptureApplicationService : ComplianceAppServiceBase, IDataCaptureApplicationService
    {
        /// <summary>
        /// Supplies WebRootPath, which is used to find the logo embedded in the generated PDF.
        /// </summary>
        private readonly IWebHostEnvironment _hostingEnvironment;
        /// <summary>
        /// Gives access to the current request, whose Host value is written into the PDF
        /// documentation model.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// Holds the bytes of the generated JSON and PDF files under a FileDto token until the
        /// client downloads them.
        /// </summary>
        private readonly ITempFileCacheManager _tempFileCacheManager;
        /// <summary>
        /// Stores plain-text import configurations, including their serialized schedules.
        /// </summary>
        private readonly IRepository<ImportConfiguration, long> _importConfigurationRepository;
        /// <summary>
        /// Stores API import configurations. Names are unique per tenant within this set, apart
        /// from the plain-text set.
        /// </summary>
        private readonly IRepository<ImportConfigurationApi, long> _importConfigurationApiRepository;
        /// <summary>
        /// Stores, for each tenant, repository and column, the incoming values that map to each
        /// option value. The save methods only ever add rows here.
        /// </summary>
        private readonly IRepository<RepositoryColumnOptionsMappings, long> _repositoryColumnOptionsMappingsRepository;

        /// <summary>
        /// Receives its dependencies through constructor injection and keeps them in the fields
        /// above.
        /// </summary>
        public DataCaptureApplicationService(IWebHostEnvironment hostingEnvironment,
            IHttpContextAccessor contextAccessor,
            ITempFileCacheManager tempFileCacheManager,
            IRepository<ImportConfiguration, long> importConfigurationRepository,
            IRepository<ImportConfigurationApi, long> importConfigurationApiRepository,
            IRepository<RepositoryColumnOptionsMappings, long> columnOptionsMappingsRepository)
        {
            (_hostingEnvironment, _contextAccessor, _tempFileCacheManager) = 
                (hostingEnvironment, contextAccessor, tempFileCacheManager);
            (_importConfigurationRepository, _importConfigurationApiRepository) =
                (importConfigurationRepository, importConfigurationApiRepository);
            _repositoryColumnOptionsMappingsRepository = columnOptionsMappingsRepository;
            // Makes every L(...) key in this class resolve against the "Data" localization source.
            this.LocalizationSourceName = "Data";
        }

        /// <summary>
        /// Builds the sample JSON body shown to API clients by string concatenation rather than a
        /// serializer. It holds one property per non-internal column, and each property carries a
        /// placeholder chosen by column type.
        /// </summary>
        private static string BuildApiImportConfigurationJsonDocument(ImportConfigurationApi configuration, Repository repository)
        {
            // Starting capacity of 2048 characters for the builder. It grows if the document is
            // longer.
            const int Expected = 1 << 11;
            // Internal columns are left out, so they never appear in the sample and are never
            // advertised to API callers.
            var columns = repository.Columns.Where(x => x.IsInternal == false).ToArray();
            var jsonBuilder = new System.Text.StringBuilder(Expected);
            jsonBuilder.AppendLine("{");
            jsonBuilder.AppendLine($"  \"configurationName\": \"{configuration.Name}\",");
            jsonBuilder.AppendLine($"  \"item\": {{");
            for (var i = 0; i < columns.Length; i++)
            {
                var column = columns[i];
                // Property names are lower camel cased. For example, a column "Amount" of type
                // Decimal becomes the line `"amount": 0.0,`.
                jsonBuilder.Append($"    \"{column.ColumnName.ToLowerCamelCase()}\":");
                // Columns with options get "?" whatever their data type, since the value must be
                // one of the mapped options.
                if (column.HasOptions)
                {
                    jsonBuilder.Append(" \"?\"");
                }
                else
                {
                    switch (column.DataType)
                    {
                        // All integer-like types, including MultipleCategoresSelector, get the
                        // numeric placeholder 0.
                        case DataType.Byte:
                        case DataType.SbyteOrShort:
                        case DataType.ShortOrIntOrLong:
                        case DataType.Long:
                        case DataType.Number:
                        case DataType.Id:
                        case DataType.BigInt:
                        case DataType.MultipleCategoresSelector:
                        case DataType.Int:
                        case DataType.Integer:
                        case DataType.INT:
                        case DataType.Int32:
                            jsonBuilder.Append(" 0");
                            break;
                        case DataType.Boolean:
                            jsonBuilder.Append(" false");
                            break;
                        // Both date types get the format pattern as a string, which shows callers
                        // the expected layout.
                        case DataType.DateTime:
                        case DataType.Date:
                            jsonBuilder.Append(" \"yyyy-MM-dd\"");
                            break;
                        case DataType.Double:
                        case DataType.Single:
                        case DataType.Decimal:
                        case DataType.Money:
                            jsonBuilder.Append(" 0.0");
                            break;
                        // Any type not listed, such as text, falls back to the "?" placeholder.
                        default:
                            jsonBuilder.Append(" \"?\"");
                            break;
                    }
                }
                // A comma follows every property except the last, so that the output stays valid
                // JSON. With no columns, the "item" object is empty.
                if (i < columns.Length - 1)
                {
                    jsonBuilder.Append(',');
                }
                jsonBuilder.AppendLine();
            }
            jsonBuilder.AppendLine("  }");
            jsonBuilder.AppendLine("}");
            return jsonBuilder.ToString();
        }
        /// <summary>
        /// Calcula la próxima ejecución.
        /// </summary>
        /// <param name="input">Programa de ejecución.</param>
        /// <returns>Próxima fecha y hora (o nula).</returns>
        private static DateTime? ComputeNextExecution(ISchedule input)
        {
            // An inactive schedule, or a kind that is not handled below, gives null.
            if (input.IsActive)
            {
                // Adds the time zone offset in minutes to the configured time. For example, Hour
                // 8, Minute 30 and an offset of 300 give 13:30, and only the Hours and Minutes
                // parts of the result are used below.
                var time = new TimeSpan(input.Hour, input.Minute, 0).Add(new TimeSpan(0, input.TimeZoneOffset, 0));
                DateTime next;
                switch (input.ScheduleKind)
                {
                    case ScheduleKind.DailySchedule:
                        // Candidate run time is today at the adjusted time. If that moment has
                        // already passed, the run moves to tomorrow.
                        next = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, time.Hours, time.Minutes, 0, DateTimeKind.Utc);
                        if (next < Clock.Now)
                        {
                            next = next.AddDays(1);
                        }
                        // Rebuilds the value without a Kind argument, so the returned DateTime has
                        // Kind Unspecified and zero seconds.
                        return new DateTime(next.Year, next.Month, next.Day, next.Hour, next.Minute, 0);
                    case ScheduleKind.WeeklySchedule:
                        // Indexed by DayOfWeek, which runs from Sunday = 0 to Saturday = 6, so the
                        // array order must stay Sunday first.
                        var weekdays = new[] { input.Sunday, input.Monday, input.Tuesday, input.Wednesday, input.Thursday, input.Friday, input.Saturday };
                        next = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, time.Hours, time.Minutes, 0, DateTimeKind.Utc);
                        if (next < Clock.Now)
                        {
                            next = next.AddDays(1);
                        }
                        // The post-increment test lets i take the values 0 through 7, which gives
                        // eight checks. That covers a full week from the first candidate day, plus
                        // one more day.
                        for (var i = 0; i++ <= 7; next = next.AddDays(1))
                        {
                            if (weekdays[(int)next.DayOfWeek])
                            {
                                return new DateTime(next.Year, next.Month, next.Day, next.Hour, next.Minute, 0);
                            }
                        }
                        // Reached only when no weekday flag is set. Control then falls through to
                        // return null.
                        break;
                    case ScheduleKind.MonthlySchedule:
                        if (input.DayOfMonth == -1) // Último día del mes a la hora indicada
                        {
                            // First day of this month, plus one month, minus one day gives this
                            // month's last day. For example, 1 April becomes 1 May and then 30
                            // April, at the adjusted time.
                            next = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1, 0, 0, 0, DateTimeKind.Utc)
                                .AddMonths(1)
                                .AddDays(-1)
                                .Add(new TimeSpan(time.Hours, time.Minutes, 0));
                            if (next < Clock.Now)
                            {
                                // Adding two months before going back one day gives the last day
                                // of next month. For example, from April this yields 31 May.
                                next = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1, 0, 0, 0, DateTimeKind.Utc)
                                    .AddMonths(2)
                                    .AddDays(-1)
                                    .Add(new TimeSpan(time.Hours, time.Minutes, 0));
                            }
                        }
                        else // Día del mes indicado a la hora indicada
                        {
                            // A DayOfMonth that does not exist in the current month is clamped to
                            // its last day. For example, a DayOfMonth of 31 gives 30 in April.
                            next = new DateTime(DateTime.Today.Year, DateTime.Today.Month, Math.Min(input.DayOfMonth, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month)), time.Hours, time.Minutes, 0, DateTimeKind.Utc);
                            if (next < Clock.Now)
                            {
                                // The following month is clamped to its last valid day. For
                                // example, 31 January becomes 28 or 29 February, not 3 March.
                                var following = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1, time.Hours, time.Minutes, 0, DateTimeKind.Utc).AddMonths(1);
                                next = following.AddDays(Math.Min(input.DayOfMonth, DateTime.DaysInMonth(following.Year, following.Month)) - 1);
                            }
                        }
                        // Strips seconds and Kind in the same way as the daily case.
                        return new DateTime(next.Year, next.Month, next.Day, next.Hour, next.Minute, 0);
                    default:
                        break;
                }
            }

            return null;
        }
        /// <summary>
        /// Agrega o actualiza una configuración de importación API.
        /// </summary>
        /// <param name="input">Parámetros de entrada.</param>
        [HttpPost]
        [AbpAuthorize("Data.Capture.Import")]
        public async Task CreateOrUpdateApiImportConfiguration(ApiImportConfigurationEditInput input)
        {
            // Every lookup and insert below is filtered by or stamped with this tenant id, so one
            // tenant never reads or changes another tenant's configurations.
            var tenantId = this.GetCurrentTenantIdOrCrash();
            // Runs before any write, so a duplicate name aborts the call with nothing changed.
            await this.ValidateUniqueKeyAsync(tenantId, input);

            // A positive Id means update. A null or non-positive Id means insert.
            if (input.Id != null && input.Id > 0)
            {
                // The Id and tenant are matched together, so an Id that belongs to another tenant
                // is reported as not found.
                var configuration = await this._importConfigurationApiRepository.FirstOrDefaultAsync(x => x.Id == input.Id
                    && x.TenantId == tenantId);
                if (configuration == null)
                {
                    throw new UserFriendlyException(this.L("Data.Capture.ImportConfiguration.NotFound", input.Id));
                }
                configuration.Name = input.Name;
                configuration.RepositoryName = input.RepositoryName;
                configuration.SerializedImportConfiguration = input.ImportConfiguration.SerializeToJson();
                // Saving marks the configuration valid again and clears any earlier invalidation
                // reason.
                configuration.IsValid = true;
                configuration.InvalidationReason = null;
                configuration = await this._importConfigurationApiRepository.UpdateAsync(configuration);
            }
            else
            {
                await this._importConfigurationApiRepository.InsertAsync(new ImportConfigurationApi
                {
                    TenantId = tenantId,
                    Name = input.Name,
                    RepositoryName = input.RepositoryName,
                    SerializedImportConfiguration = input.ImportConfiguration.SerializeToJson(),
                    IsValid = true,
                    InvalidationReason = null,
                });
            }

            //Insertar en la dbo.RepositoryColumnOptionsMappings los datos que se reciben
            if (input.ImportConfiguration is not null && input.ImportConfiguration.ColumnMappings is not null)
            {
                // Remembers the mapping keys added in this call. Rows inserted here are not saved
                // until SaveChangesAsync, so the database check below cannot see them, and without
                // this list an input that repeats a value would insert it twice.
                List<string> inserted = new List<string>(64);
                // Only column mappings that have at least one options mapping are walked.
                var preIC = input.ImportConfiguration.ColumnMappings.Where(cm => cm.OptionsMappings is not null && cm.OptionsMappings.Any());
                foreach (var mapping in preIC)
                {
                    foreach (var om in mapping.OptionsMappings)
                    {
                        foreach (var inputValue in om.InputValues)
                        {
                            // Input values that fail IsPresent are skipped.
                            if (inputValue.IsPresent())
                            {
                                // Skips a mapping that already exists for this tenant, repository,
                                // column, option value and input value. Existing rows are never
                                // removed, so mappings only accumulate.
                                if (!await this._repositoryColumnOptionsMappingsRepository.GetAll()
                                    .AnyAsync(x => x.RepositoryName == input.RepositoryName && x.ColumnName == mapping.ColumnName 
                                    && x.Value == om.Value && x.InputValue == inputValue && x.TenantId == tenantId))
                                {
                                    // Key format is repository.column.value.input. For example,
                                    // repository "Sales", column "Status", value "A" and input
                                    // "act" give "Sales.Status.A.act".
                                    var key = $"{input.RepositoryName}.{mapping.ColumnName}.{om.Value}.{inputValue}";
                                    if (!inserted.Contains(key))
                                    {
                                        inserted.Add(key);
                                        await this._repositoryColumnOptionsMappingsRepository.InsertAsync(new RepositoryColumnOptionsMappings
                                        {
                                            RepositoryName = input.RepositoryName,
                                            ColumnName = mapping.ColumnName,
                                            Value = om.Value,
                                            InputValue = inputValue,
                                            TenantId = tenantId,
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Commits the configuration and its new mappings together in a single save.
            await this.CurrentUnitOfWork.SaveChangesAsync();
        }
        /// <summary>
        /// Valida el acceso único a los registros comulativos por nombre de 
        /// configuración de importación.
        /// </summary>
        /// <param name="tenantId">Arrendatario al que pertenece el registro.</param>
        /// <param name="input">Parámetros de entrada.</param>
        /// <exception cref="UserFriendlyException">Value must be unique.</exception>
        private async Task ValidateUniqueKeyAsync(int tenantId, ApiImportConfigurationEditInput input)
        {
            // On update, the record being edited is excluded, so keeping its own name is allowed.
            if ((input.Id != null) && (input.Id > 0))
            {
                if (await this._importConfigurationApiRepository.FirstOrDefaultAsync(x => x.Id != input.Id
                    && x.Name == input.Name
                    && x.TenantId == tenantId) != null)
                {
                    throw new UserFriendlyException(this.L("Data.Capture.ImportConfiguration.Val.Duplicated"));
                }
            }
            else
            {
                // On insert, any configuration with the same name in this tenant is a duplicate.
                if (await this._importConfigurationApiRepository.FirstOrDefaultAsync(x => x.Name == input.Name
                    && x.TenantId == tenantId) != null)
                {
                    throw new UserFriendlyException(this.L("Data.Capture.ImportConfiguration.Val.Duplicated"));
                }
            }
        }
        /// <summary>
        /// Agrega o actualiza una configuración de importación de texto sin formato.
        /// </summary>
        /// <param name="input">Parámetros de entrada.</param>
        [HttpPost]
        [AbpAuthorize("Data.Capture.Import")]
        public async Task<PlainTextImportConfigurationEditInput> CreateOrUpdatePlainTextImportConfiguration(PlainTextImportConfigurationEditInput input)
        {
            var tenantId = this.GetCurrentTenantIdOrCrash();
            // The user id is passed to ImportServiceJobLauncher.ScheduleJob after the save.
            var userId = this.AbpSession.ToUserIdentifier().UserId;
            // Uses the plain-text overload, which checks names only against plain-text
            // configurations.
            await this.ValidateUniqueKeyAsync(tenantId, input);

            // The enum converter stores enum values as their names in the serialized JSON, and
            // DeleteImportConfiguration reads schedules back with the same converter.
            var jsonOptions = new JsonSerializerOptions();
            jsonOptions.Converters.Add(new JsonStringEnumConverter());

            // Holds either the updated or the inserted entity, and is then scheduled and mapped
            // back to the caller.
            ImportConfiguration? result;
            if (input.Id != null && input.Id > 0)
            {
                result = await this._importConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (result == null)
                {
                    throw new UserFriendlyException(this.L("Data.Capture.ImportConfiguration.NotFound", input.Id));
                }
                result.Name = input.Name;
                result.OriginKind = input.OriginKind;
                result.RepositoryName = input.RepositoryName;
                result.SourceFileName = input.SourceFileName;
                result.IsValid = true;
                result.InvalidationReason = null;
                result.SerializedImportConfiguration = JsonSerializer.Serialize(input.ImportConfiguration, jsonOptions);
                // With no schedule, the stored schedule is null, which DeleteImportConfiguration
                // treats as having nothing to deactivate.
                result.SerializedScheduleConfiguration = input.Schedule != null ? JsonSerializer.Serialize(input.Schedule, jsonOptions) : null;
                result.PreviewData = input.PreviewData;
                result = await this._importConfigurationRepository.UpdateAsync(result);
            }
            else
            {
                // The insert sets the same fields as the update branch and also stamps the tenant
                // id.
                result = await this._importConfigurationRepository.InsertAsync(new ImportConfiguration
                {
                    TenantId = tenantId,
                    Name = input.Name,
                    OriginKind = input.OriginKind,
                    RepositoryName = input.RepositoryName,
                    SourceFileName = input.SourceFileName,
                    IsValid = true,
                    InvalidationReason = null,
                    SerializedImportConfiguration = JsonSerializer.Serialize(input.ImportConfiguration, jsonOptions),
                    SerializedScheduleConfiguration = input.Schedule != null ? JsonSerializer.Serialize(input.Schedule, jsonOptions) : null,
                    PreviewData = input.PreviewData,
                });
            }

            //Insertar en la dbo.RepositoryColumnOptionsMappings los datos que se reciben
            if (input.ImportConfiguration is not null && input.ImportConfiguration.ColumnMappings is not null)
            {
                // Same duplicate guard as in the API save: pending inserts are invisible to the
                // database check until the save.
                List<string> inserted = new List<string>(64);
                var preIC = input.ImportConfiguration.ColumnMappings.Where(cm => cm.OptionsMappings is not null && cm.OptionsMappings.Any());
                foreach (var mapping in preIC)
                {
                    foreach (var om in mapping.OptionsMappings)
                    {
                        foreach (var inputValue in om.InputValues)
                        {
                            if (inputValue.IsPresent())
                            {
                                // Same duplicate check as in the API save, which keeps the mapping
                                // table shared by both configuration kinds free of repeats.
                                if (!await this._repositoryColumnOptionsMappingsRepository.GetAll()
                                    .AnyAsync(x => x.RepositoryName == input.RepositoryName && x.ColumnName == mapping.ColumnName
                                    && x.Value == om.Value && x.InputValue == inputValue && x.TenantId == tenantId))
                                {
                                    var key = $"{input.RepositoryName}.{mapping.ColumnName}.{om.Value}.{inputValue}";
                                    if (!inserted.Contains(key))
                                    {
                                        inserted.Add(key);
                                        await this._repositoryColumnOptionsMappingsRepository.InsertAsync(new RepositoryColumnOptionsMappings
                                        {
                                            RepositoryName = input.RepositoryName,
                                            ColumnName = mapping.ColumnName,
                                            Value = om.Value,
                                            InputValue = inputValue,
                                            TenantId = tenantId,
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The configuration and the mappings are saved before scheduling, so the launcher
            // receives a persisted record.
            await this.CurrentUnitOfWork.SaveChangesAsync();
            // Called after the save and before returning. If scheduling throws, the configuration
            // stays saved.
            ImportServiceJobLauncher.ScheduleJob(tenantId, userId, result);
            // Returns the stored entity mapped back to the input type, so the caller sees the
            // saved values.
            return this.ObjectMapper.Map<PlainTextImportConfigurationEditInput>(result);
        }
        /// <summary>
        /// Valida el acceso único a los registros comulativos por nombre de 
        /// configuración de importación.
        /// </summary>
        /// <param name="tenantId">Arrendatario al que pertenece el registro.</param>
        /// <param name="input">Parámetros de entrada.</param>
        /// <exception cref="UserFriendlyException">Value must be unique.</exception>
        private async Task ValidateUniqueKeyAsync(int tenantId, PlainTextImportConfigurationEditInput input)
        {
            // Same rule as the API overload, applied to the plain-text configuration set.
            if ((input.Id != null) && (input.Id > 0))
            {
                if (await this._importConfigurationRepository.FirstOrDefaultAsync(x => x.Id != input.Id
                    && x.Name == input.Name
                    && x.TenantId == tenantId) != null)
                {
                    throw new UserFriendlyException(this.L("Data.Capture.ImportConfiguration.Val.Duplicated"));
                }
            }
            else
            {
                if (await this._importConfigurationRepository.FirstOrDefaultAsync(x => x.Name == input.Name
                    && x.TenantId == tenantId) != null)
                {
                    throw new UserFriendlyException(this.L("Data.Capture.ImportConfiguration.Val.Duplicated"));
                }
            }
        }
        /// <summary>
        /// Elimina una configuración de importación.
        /// </summary>
        /// <param name="input">Parámetros de entrada.</param>
        [HttpPost]
        [AbpAuthorize("Data.Capture.Import")]
        public async Task DeleteImportConfiguration(EntityDto<long> input)
        {
            // Deletion is limited to the current tenant's records, and another tenant's Id gives
            // not found.
            var tenantId = this.GetCurrentTenantIdOrCrash();
            var ic = await this._importConfigurationRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (ic == null)
            {
                throw new UserFriendlyException(this.L("Data.Capture.ImportConfiguration.NotFound", input.Id));
            }
            // The schedule is rewritten and saved before the delete. If the delete later fails on
            // a constraint, the configuration remains with its schedule inactive.
            if (ic.SerializedScheduleConfiguration.IsPresent()) // Si tiene programador la cambia a inactiva
            {
                var jsonOptions = new JsonSerializerOptions();
                jsonOptions.Converters.Add(new JsonStringEnumConverter());
                try
                {
                    // Deserialized as ScheduleBase with the same enum converter used when it was
                    // saved.
                    var schedule = JsonSerializer.Deserialize<ScheduleBase>(ic.SerializedScheduleConfiguration, jsonOptions);
                    // A null result from deserialization throws here, and that throw is handled by
                    // the catch below in the same way as malformed JSON.
                    schedule.IsActive = false;
                    ic.SerializedScheduleConfiguration = JsonSerializer.Serialize(schedule, jsonOptions);
                }
                catch
                {
                    // Any failure to read or rewrite the schedule drops it entirely, so an
                    // unreadable schedule cannot stay active.
                    ic.SerializedScheduleConfiguration = null;
                }
                // This update and save run on their own, before unscheduling, so the inactive
                // state is stored even if the delete that follows fails.
                await this._importConfigurationRepository.UpdateAsync(ic);
                await this.CurrentUnitOfWork.SaveChangesAsync();
            }
            // The job is removed before the row is deleted, whether or not a schedule was stored.
            ImportServiceJobLauncher.UnscheduleJob(tenantId, ic);
            try
            {
                // The delete is saved right away, so any database constraint error shows up inside
                // this try.
                await this._importConfigurationRepository.DeleteAsync(ic);
                await this.CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException exception)
            {
                // A constraint violation, such as rows still referring to the configuration,
                // becomes a localized user message. Any other DbUpdateException is rethrown
                // unchanged.
                if (exception.IsConstraintException())
                {
                    throw new UserFriendlyException(this.L("Data.Capture.ImportConfiguration.DeleteConstrained"));
                }
                throw;
            }
        }
        /// <summary>
        /// Elimina la configuración de importación vía API.
        /// </summary>
        /// <param name="input">Parámetros de entrada.</param>
        [HttpPost]
        [AbpAuthorize("Data.Capture.Import")]
        public async Task DeleteImportConfigurationApi(EntityDto<long> input)
        {
            var tenantId = this.GetCurrentTenantIdOrCrash();
            // API configurations carry no schedule, so none of the deactivation or unscheduling
            // steps apply here.
            var ic = await this._importConfigurationApiRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (ic == null)
            {
                throw new UserFriendlyException(this.L("Data.Capture.ImportConfiguration.NotFound", input.Id));
            }
            try
            {
                await this._importConfigurationApiRepository.DeleteAsync(ic);
                await this.CurrentUnitOfWork.SaveChangesAsync();
            }
            catch (DbUpdateException exception)
            {
                // Uses a separate message key from the plain-text delete, so the two cases can
                // read differently.
                if (exception.IsConstraintException())
                {
                    throw new UserFriendlyException(this.L("Data.Capture.ImportConfigurationApi.DeleteConstrained"));
                }
                throw;
            }
        }
        /// <summary>
        /// Obtiene el documento PDF de la configuración de importación vía API.
        /// </summary>
        /// <param name="input">Parámetros de entrada.</param>
        [HttpGet]
        public async Task<FileDto> GetApiImportConfigurationDocFileDto(EntityDto<long> input)
        {
            var tenantId = this.GetCurrentTenantIdOrCrash();
            // A read-only query with no tracking, filtered by both Id and tenant.
            var configuration = await this._importConfigurationApiRepository.GetAll().AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (configuration == null)
            {
                throw new UserFriendlyException(this.L("ImportConfigurationApi.Msg.NotFound"));
            }
            // The repository is found by the name stored on the configuration. If that repository
            // no longer exists, the call fails with a user message.
            var repository = await new RepositoryDiscoverer().FindAsync(tenantId, configuration.RepositoryName);
            if (repository == null)
            {
                throw new UserFriendlyException(this.L("ImportConfigurationApi.Val.ReposioryNotFound"));
            }

            var httpRequest = this._contextAccessor.HttpContext.Request;

            // The logo file is read from the web root under Common/Images and embedded in the PDF.
            var logoPah = Path.Combine(this._hostingEnvironment.WebRootPath, "Common", "Images", "peltafen-group.jpg");
            // The model combines the request host, the configuration, the repository, its column
            // options and the same sample JSON that the JSON download returns.
            var model = new ImportConfigurationApiDocumentaionBuilderModel
            {
                Host = this._contextAccessor.HttpContext.Request.Host.ToString(),
                Configuration = configuration,
                Repository = repository,
                RepositoryColumnsOptions = await GetRepositoryColumnsOptionsAsync(tenantId, repository),
                Json = BuildApiImportConfigurationJsonDocument(configuration, repository)
            };
            var documentaionBuilder = new DocumentationBuilder(this.LocalizationManager, logoPah);
            // The download name is the slug of the configuration name with a .pdf extension.
            var result = new FileDto($"{configuration.Name.ToSlug()}.pdf", "application/pdf");

            // The PDF is built here and stored under the FileDto token. The client fetches it
            // later with that token.
            this._tempFileCacheManager.SetFile(result.FileToken, documentaionBuilder.BuildDocumentation(model));

            return result;
        }
        /// <summary>
        /// Obtiene la configuración de importación, para la edición.
        /// </summary>
        /// <param name="input">Parámetros de entrada.</param>
        [HttpGet]
        public async Task<ApiImportConfigurationEditDto> GetApiImportConfigurationForEdit(EntityDto<long> input)
        {
            // Stays null when Id is not positive, which the client receives as a blank item for a
            // new configuration.
            ApiImportConfigurationEditInput dto = null;
            var tenantId = this.GetCurrentTenantIdOrCrash();
            // Only a positive Id loads an existing configuration, and it must belong to the
            // current tenant.
            if (input.Id > 0)
            {
                var configuration = await this._importConfigurationApiRepository.GetAll().AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (configuration == null)
                {
                    throw new UserFriendlyException(this.L("ImportConfigurationApi.Msg.NotFound"));
                }
                dto = this.ObjectMapper.Map<ApiImportConfigurationEditInput>(configuration);
            }

            // Lists only repositories that allow import, sorted by display name, for the edit
            // form's picker.
            var repositories = (await new RepositoryDiscoverer().GetRepositoriesAsync(tenantId))
                .Where(x => x.CanBeImported).OrderBy(x => x.DisplayName);
            return new ApiImportConfigurationEditDto
            {
                Item = dto,
                Repositories = repositories.ToArray()
            };
        }
        /// <summary>
        /// Obtiene la lista de configuraciones de importación vía API.
        /// </summary>
        /// <param name="input">Parámetros de entrada.</param>
        [HttpPost]
        public async Task<PagedResultDto<ImportConfigurationApiDto>> GetApiImportConfigurationForList(PagedSortedAndFilteredInputDto input)
        {
            var tenantId = this.GetCurrentTenantIdOrCrash();
            // Scoped to the tenant. A present filter narrows the list to names that contain it.
            var query = this._importConfigurationApiRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId)
                .WhereIf(input.Filter.IsPresent(), x => x.Name.Contains(input.Filter));
            // Counts before paging, so totalCount reflects every match and not only the current
            // page.
            var totalCount = await query.CountAsync();
            // Sorting is a dynamic LINQ string from the client and defaults to "Name". PageBy then
            // applies the input's skip and page size.
            var items = this.ObjectMapper.Map<List<ImportConfigurationApiDto>>(await query.OrderBy(input.Sorting.IsPresent() ? input.Sorting : "Name")
                .PageBy(input).ToListAsync());
            // Display names are filled in memory after the query. A configuration whose repository
            // is no longer discovered gets a null display name.
            var repositories = await new RepositoryDiscoverer().GetRepositoriesAsync(tenantId);
            foreach (var item in items)
            {
                item.RepositoryDisplayName = repositories.FirstOrDefault(x => x.Name == item.RepositoryName)?.DisplayName;
            }
            return new PagedResultDto<ImportConfigurationApiDto>(totalCount: totalCount, items: items);
        }
        /// <summary>
        /// Obtiene el documento JSON para la importación por API.
        /// </summary>
        /// <param name="input">Parámetros de entrada.</param>
        [HttpGet]
        public async Task<FileDto> GetApiImportConfigurationJsonFileDto(EntityDto<long> input)
        {
            var tenantId = this.GetCurrentTenantIdOrCrash();
            var configuration = await this._importConfigurationApiRepository.GetAll().AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (configuration == null)
            {
                throw new UserFriendlyException(this.L("ImportConfigurationApi.Msg.NotFound"));
            }
            var repository = await new RepositoryDiscoverer().FindAsync(tenantId, configuration.RepositoryName);
            if (repository == null)
            {
                throw new UserFriendlyException(this.L("ImportConfigurationApi.Val.ReposioryNotFound"));
            }

            // Served as an octet-stream download named after the slug of the configuration name.
            var result = new FileDto($"{configuration.Name.ToSlug()}.json", "application/octet-stream");
            // Uses the same builder as the PDF, so both outputs show identical sample bodies.
            var json = BuildApiImportConfigurationJsonDocument(configuration, repository);
            // The JSON text is stored as UTF-8 bytes under the file token.
            this._tempFileCacheManager.SetFile(result.FileToken, Encoding.UTF8.GetBytes(json));
            return result;
        }
        /// <summary>
        /// Obtiene las configuraciones de importación de texto sin formato de un repositorio.
        /// </summary>
        /// <param name="repositoryName">Nombre de repositorio.</param>
        [HttpGet]
        public async Task<PlainTextImportConfigurationEditInput[]> GetPlainTextImportConfigurations(string repositoryName)
        {
            var tenantId = this.GetCurrentTenantIdOrCrash();
            var repo = await new RepositoryDiscoverer().FindAsync(tenantId, repositoryName);
            if (repo == null)
            {
                throw new UserFriendlyException(this.L("Data.Captura.RepositoryNotFound"));
            }
            // Only configurations with OriginKind.Manual are returned, ordered by name and matched
            // on the discovered repository's name.
            var ic = await this._importConfigurationRepository.GetAll().AsNoTracking()
                .Where(x => x.OriginKind == OriginKind.Manual
                    && x.RepositoryName == repo.Name
                    && x.TenantId == tenantId)
                .OrderBy(x => x.Name).ToArrayAsync();

            return this.ObjectMapper.Map<PlainTextImportConfigurationEditInput[]>(ic);
        }
        /// <summary>
        /// Obtiene una lista de repositorios.
        /// </summary>
        /// <param name="input">Lista de parámtros de entrada.</param>
        [HttpPost]
        public async Task<Repository[]> GetRepositories(GetRepositoriesInput input)
        {
            var tenantId = this.GetCurrentTenantIdOrCrash();
            var discoverer = new RepositoryDiscoverer();
            // With no repository name, all repositories are listed. With a name, only that one is
            // returned, and any category filter is ignored.
            if (string.IsNullOrWhiteSpace(input.RepositoryName))
            {
                var repos = await discoverer.GetRepositoriesAsync(tenantId);
                if (input.CategoryFilter.Length > 0)
                {
                    // Categories is a space-separated string, and a repository is included when
                    // any of its tokens is in CategoryFilter. For example, "finance hr" with the
                    // filter ["hr"] is included.
                    return repos.Where(x => x.Categories.IsPresent()
                        && x.Categories.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(x => input.CategoryFilter.Contains(x)))
                        .OrderBy(x => x.DisplayName)
                        .ToArray();
                }
                else
                {
                    return repos.OrderBy(x => x.DisplayName).ToArray();
                }
            }
            // An unknown name raises a user message instead of returning an empty array.
            var single = await discoverer.FindAsync(tenantId, input.RepositoryName);
            if (single == null)
            {
                throw new UserFriendlyException(this.L("Data.Captura.RepositoryNotFound"));
            }
            return new[] { single };
        }
        /// <summary>
        /// Obtiene los mapeos de opciones por columna de un repositorio
        /// </summary>
        /// <param name="repositoryName">Nombre de repositorio.</param>
        /// <returns>Una lista de <see cref="OptionMapping"/>.</returns>
        [HttpGet]
        public async Task<OptionMapping[]> GetRepositoryColumnOptionsMappings(string repositoryName, string columnName)
        {
            //Código para obtener las opciones mapeadas del repositorio y columna que se reciben
            var tenantId = this.GetCurrentTenantIdOrCrash();
            // Loads every mapping row for this tenant, repository and column. No order is applied
            // in the query.
            List<RepositoryColumnOptionsMappings>
                optionsMappings = await this._repositoryColumnOptionsMappingsRepository.GetAll()
                    .Where(x => x.TenantId == tenantId && x.RepositoryName == repositoryName && x.ColumnName == columnName)
                    .ToListAsync();
            var retorno = new List<OptionMapping>();
            // Groups the rows by option value so each value lists all of its input values. For
            // example, rows (A,"a"), (A,"alpha") and (B,"b") give A→["a","alpha"] and B→["b"].
            var grpOM = optionsMappings.GroupBy(opt => opt.Value).Select(g => g);
            foreach (var g in grpOM)
            {
                var inputValues = new List<string>();
                foreach (var item in g)
                {
                    inputValues.Add(item.InputValue);
                }
                // Rebuilds the OptionMapping shape that the save methods flatten into rows, which
                // makes this the reverse of that step.
                retorno.Add(new OptionMapping { Value = g.Key, InputValues = inputValues.ToArray() });
            }

            // With no matching rows, the result is an empty array.
            return retorno.ToArray();
        }
        /// <summary>
        /// Obtiene las opciones de columnas de repositorio.
        /// </summary>
        /// <param name="repositoryName">Nombre de repositorio.</param>
        [HttpGet]
        public async Task<RepositoryColumnOptions[]> GetRepositoryColumnsOptions(string repositoryName)
        {
            var tenantId = this.GetCurrentTenantIdOrCrash();
            // The repository must be discovered for this tenant before its column options are
            // requested.
            var repo = await new RepositoryDiscoverer().FindAsync(tenantId, repositoryName);
            if (repo == null)
            {
                throw new UserFriendlyException(this.L("Data.Captura.RepositoryNotFound"));
            }
            // Delegates to the shared helper that the PDF builder also uses.
            return (await GetRepositoryColumnsOptionsAsync(tenantId, repo)).ToArray();
        }
        /// <summary>
        /// Obtiene las opciones de columnas de repositorio.
        /// </summary>
        /// <param name="tenantId">Identificador de arrendatario.</param>
        /// <param name="repository">Repositorio.</param>
        private static async Task<IEnumerable<RepositoryColumnOptions>> GetRepositoryColumnsOptionsAsync(int tenantId, Repository repository)
        {
            // Resolves every registered IRepositoryServices implementation from the global IoC
            // container.
            var services = IocManager.Instance.ResolveAll<IRepositoryServices>();
            try
            {
                // The first service, in resolution order, that reports it serves the repository
                // supplies the options, and the rest are not asked.
                foreach (var service in services)
                {
                    if (await service.DoesServiceRepositoryAsync(tenantId, repository.Name))
                    {
                        return await service.GetColumnsOptionsAsync(tenantId, repository.Name);
                    }
                }
                // If no service claims the repository, the result is an empty sequence rather than
                // null.
                return Array.Empty<RepositoryColumnOptions>();
            }
            finally
            {
                // Runs on every exit path, including the early return and any exception, and
                // releases each resolved instance back to IocManager in reverse order.
                for (var i = services.Length - 1; i >= 0; i--)
                {
                    IocManager.Instance.Release(services[i]);
                }
            }
        }
    }
}
