/*
 * Accepts a tenant's JSON PUT that names an API import configuration and carries one item, and
 * writes that item into a data repository through a data service chosen at run time. The raw body
 * is read and parsed, and the named configuration is loaded for the current tenant. The
 * configuration and its target repository are then checked; a configuration found broken is
 * flagged invalid with a reason and saved. Each non-internal repository column is filled from the
 * item's camel-cased property, a mapped constant or default, or an option mapping, then converted
 * to the column's data type and range-checked. Errors from all columns are gathered into one
 * validation exception. The record is upserted under a fresh execution id, a completion event is
 * raised, and failures are returned as JSON Error bodies with an HTTP status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Events.Bus;
using Abp.MultiTenancy;
using Abp.Web.Models;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// Serves the route below only on the tenant side. DontWrapResult sends the IActionResult
    /// bodies as they are rather than in ABP's response wrapper, and IgnoreApi keeps the endpoint
    /// out of API explorer listings.
    /// </summary>
    [Route("api/data/capture/v1")]
    [Produces("application/json")]
    [DontWrapResult]
    [ApiExplorerSettings(IgnoreApi = true)]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class DataCaptureApiV1ApplicationService : ComplianceAppServiceBase
    {
        /// <summary>
        /// Prefix for every error Target and log message; each one appends "import", the only
        /// action here.
        /// </summary>
        private const string TargetPrefix = "api/data/capture/v1/";
        /// <summary>
        /// Stored API import configurations, looked up by name and tenant, and updated when one is
        /// found invalid.
        /// </summary>
        private readonly IRepository<ImportConfigurationApi, long> _importConfigurationApiRepository;

        public DataCaptureApiV1ApplicationService(IRepository<ImportConfigurationApi, long> importConfigurationApiRepository)
        {
            // Every L(...) key below is looked up in the "Data" localization source.
            LocalizationSourceName = "Data";
            // Starts as the no-op bus, so the completion event in ImportAsync reaches handlers
            // only if the container injects a real bus into the public property.
            EventBus = Abp.Events.Bus.NullEventBus.Instance;
            _importConfigurationApiRepository = importConfigurationApiRepository;
        }
        
        public IEventBus EventBus { get; set; }

        /// <summary>
        /// Converts a configured string (a mapping's constant, default or option value) to the
        /// column's type, unlike ReadElementData, which reads JSON elements. It returns null for
        /// blank input, unparsable input, Binary and unlisted types, and throws ValidationException
        /// when a configured min or max bound is broken.
        /// </summary>
        private object ConvertToDataType(RepositoryColumn col, DataType dataType, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Every leading and trailing double-quote character is stripped, not just one
                // pair, so a value wrapped in two pairs of quotes still parses as the bare text.
                if(value.StartsWith('"')) value = value.TrimStart('"');
                if (value.EndsWith('"')) value = value.TrimEnd('"');
                switch(dataType)
                {
                    case DataType.SignedInteger64Bit:
                    case DataType.Number:
                    case DataType.Long:
                    case DataType.Id:
                    case DataType.BigInt:
                        {
                            // long.TryParse uses the current culture and integer style, so a value
                            // such as "1.5" fails here and yields null instead of an error.
                            if (long.TryParse(value, out long result))
                            {
                                var min = col.Validation.MinValue.HasValue ? Convert.ToInt64(col.Validation.MinValue) : long.MinValue;
                                var max = col.Validation.MaxValue.HasValue ? Convert.ToInt64(col.Validation.MaxValue) : long.MaxValue;
                                // Range checking is skipped only when neither bound is set. For
                                // example, with MinValue 1 and MaxValue 10, "12" parses to 12 and
                                // throws OutOfRange naming the column and both bounds.
                                if (min != long.MinValue || max != long.MaxValue)
                                {
                                    if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                                }
                                return result;
                            }
                            else
                            {
                                // Callers store this result directly, so an unparsable constant or
                                // default becomes a null column value and does not trigger the
                                // missing-column check.
                                return null;
                            }
                        }
                    // Binary columns get no value from a string.
                    case DataType.Binary:
                        return null;
                    case DataType.Boolean:
                        // Only "1", "T", "V" or "TRUE" (the letters in any case) give true. Any
                        // other non-blank text, such as "0", "false" or "yes", gives false, so
                        // this case never returns null.
                        return "1".Equals(value) || "T".Equals(value, StringComparison.OrdinalIgnoreCase) || "V".Equals(value, StringComparison.OrdinalIgnoreCase) || "TRUE".Equals(value, StringComparison.OrdinalIgnoreCase);
                    case DataType.Date:
                    case DataType.DateTime:
                        {
                            // Only an exact year-month-day value with dashes parses, read with a
                            // fresh DateTimeFormatInfo. A value with a time part or other
                            // separators returns null, and both Date and DateTime columns get
                            // midnight.
                            if (DateTime.TryParseExact(value, "yyyy-MM-dd", new DateTimeFormatInfo(), DateTimeStyles.None, out DateTime result)) return result;
                            else return null;
                        }
                    case DataType.Decimal:
                    case DataType.Money:
                        {
                            // Number style with the invariant culture allows a sign, a dot decimal
                            // point and comma group separators, so "1,234.50" becomes 1234.50
                            // while "1.234,50" fails and returns null.
                            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result))
                            {
                                // The bounds are used as they are, with no Convert call, because
                                // this branch compares them against a decimal.
                                var min = col.Validation.MinValue.HasValue ? col.Validation.MinValue.Value : decimal.MinValue;
                                var max = col.Validation.MaxValue.HasValue ? col.Validation.MaxValue.Value : decimal.MaxValue;
                                if (min != decimal.MinValue || max != decimal.MaxValue)
                                {
                                    if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                                }
                                return result;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    case DataType.Double:
                        {
                            // Float plus AllowThousands accepts exponents and group separators in
                            // the invariant culture, so "1e3" becomes 1000 and "1,000.5" becomes
                            // 1000.5.
                            if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result))
                            {
                                var min = col.Validation.MinValue.HasValue ? Convert.ToDouble(col.Validation.MinValue) : double.MinValue;
                                var max = col.Validation.MaxValue.HasValue ? Convert.ToDouble(col.Validation.MaxValue) : double.MaxValue;
                                if (min != double.MinValue || max != double.MaxValue)
                                {
                                    if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                                }
                                return result;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    case DataType.Integer32Bit:
                    case DataType.MultipleCategoresSelector:
                    case DataType.Int:
                    case DataType.Integer:
                    case DataType.INT:
                    case DataType.Int32:
                    // The Sos providers name their int ids (EmpresaId, CuentaEmpresaId) Byte.
                    case DataType.Byte:
                        {
                            // Every type listed above, including Byte, is parsed as a 32-bit int,
                            // so "300" on a Byte column is accepted as 300.
                            if (int.TryParse(value, out int result))
                            {
                                var min = col.Validation.MinValue.HasValue ? Convert.ToInt32(col.Validation.MinValue) : int.MinValue;
                                var max = col.Validation.MaxValue.HasValue ? Convert.ToInt32(col.Validation.MaxValue) : int.MaxValue;
                                if (min != int.MinValue || max != int.MaxValue)
                                {
                                    if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                                }
                                return result;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    // These text types are returned untrimmed (apart from the quote stripping) and
                    // with no length check.
                    case DataType.LongString:
                    case DataType.String:
                    case DataType.FullText:
                        return value;
                    case DataType.SignedInteger16Bit:
                        {
                            // A value outside the short range, such as "40000", fails to parse and
                            // returns null instead of raising a range error.
                            if (short.TryParse(value, out short result))
                            {
                                var min = col.Validation?.MinValue != null ? Convert.ToInt16(col.Validation.MinValue) : short.MinValue;
                                var max = col.Validation?.MaxValue != null ? Convert.ToInt16(col.Validation.MaxValue) : short.MaxValue;
                                if (min != short.MinValue || max != short.MaxValue)
                                {
                                    if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                                }
                                return result;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    case DataType.Text:
                    case DataType.UnicodeString:
                    case DataType.MultilineText:
                    case DataType.NVarChar:
                    case DataType.NVARCHAR:
                    case DataType.Guid:
                        // Length is checked only for Text, UnicodeString and their other names
                        // above, and only when CharacterLength is set; String and LongString are
                        // not limited.
                        if (col.CharacterLength != null && col.CharacterLength < value.Length) throw new ValidationException(L("CaptureApi.Val.ValidationException.CharacterDataTooLong", col.Name, col.CharacterLength));
                        // Guid columns are also returned as plain text; the value is not checked
                        // for Guid format.
                        return value;
                    case DataType.UnsignedInteger8Bit:
                    case DataType.Options:
                        {
                            // Anything outside 0–255, such as "256" or "-1", fails to parse and
                            // returns null.
                            if (byte.TryParse(value, out byte result))
                            {
                                var min = col.Validation?.MinValue != null ? Convert.ToByte(col.Validation.MinValue) : byte.MinValue;
                                var max = col.Validation?.MaxValue != null ? Convert.ToByte(col.Validation.MaxValue) : byte.MaxValue;
                                if (min != byte.MinValue || max != byte.MaxValue)
                                {
                                    if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                                }
                                return result;
                            }
                            else
                            {
                                return null;
                            }
                        }
                }
            }
            // Reached for null or whitespace input and for any data type not listed in the switch.
            return null;
        }

        /// <summary>
        /// Finds the repository-services implementation that claims this repository by name, and
        /// returns its data service type and column options. ImportAsync uses the type to resolve
        /// IDataServices and passes the options to ValidateConfiguration.
        /// </summary>
        private static async Task<(Type dataServiceType, IEnumerable<RepositoryColumnOptions> columnOptions)> GetRepositoryDataServiceTypeAndColumnOptionsAsync(int tenantId, Repository repository)
        {
            Type dataServiceType = null;
            IEnumerable<RepositoryColumnOptions> columnOptions = null;
            // Every instance resolved here is released in the finally block, whether a match is
            // found or an exception is thrown.
            var services = Abp.Dependency.IocManager.Instance.ResolveAll<IRepositoryServices>();
            try
            {
                foreach (var service in services)
                {
                    // The first service in resolution order that claims the repository wins; later
                    // services are not asked.
                    if (await service.DoesServiceRepositoryAsync(tenantId, repository.Name))
                    {
                        dataServiceType = service.GetRepositoryDataServiceType(repository.Name);
                        columnOptions = await service.GetColumnsOptionsAsync(tenantId, repository.Name);
                        break;
                    }
                }
                // InvalidOperationException is not among ImportAsync's specific catches, so a
                // missing service ends in its general handler and a 500 response.
                if (dataServiceType is null) throw new InvalidOperationException($"Unable to find the data service type for repository: {repository.Name}.");
                return (dataServiceType, columnOptions);
            }
            finally
            {
                // Releases every resolved service in reverse order, including those never queried
                // because the loop stopped early.
                foreach (var service in services.Reverse())
                {
                    Abp.Dependency.IocManager.Instance.Release(service);
                }
            }
        }

        /// <summary>
        /// Reads the whole request body as a string (UTF-8 unless an encoding is given) and leaves
        /// the stream rewound.
        /// </summary>
        private static async Task<string> GetRawBodyAsync(HttpRequest request, Encoding encoding = null)
        {
            if (!request.Body.CanSeek)
            {
                // We only do this if the stream isn't *already* seekable,
                // as EnableBuffering will create a new stream instance
                // each time it's called
                request.EnableBuffering();
            }

            // Rewinds in case something has already read the body.
            request.Body.Position = 0;

            // The reader is not disposed, because disposing a StreamReader would also close the
            // request body stream.
            var reader = new StreamReader(request.Body, encoding ?? Encoding.UTF8);

            var body = await reader.ReadToEndAsync().ConfigureAwait(false);

            // Rewinds again after reading so any later reader of the body starts from the
            // beginning.
            request.Body.Position = 0;
            body ??= "";
            return body;
        }

        /// <summary>
        /// Needs the "Data.Capture.Import" permission. The body must be a JSON object with a string
        /// "configurationName" and an "item" object; the response is 200 with no body on success.
        /// </summary>
        [AbpAuthorize("Data.Capture.Import")]
        [HttpPut("import")]
        public async Task<IActionResult> ImportAsync()
        {
            try
            {
                // UserId is nullable and is passed on as is to the upsert, the execution id and
                // the event.
                var userId = AbpSession.UserId;
                var tenantId = GetCurrentTenantIdOrCrash();
                string configurationName;
                var body = await GetRawBodyAsync(HttpContextAccessor.HttpContext.Request);
                // The using declaration disposes the parsed document when the try block ends,
                // after the item element has been fully read.
                using var document = LoadJsonDocumentAndGetConfigurationName(TargetPrefix + "import", body, out configurationName);
                var root = document.RootElement;
                // Only the presence of "item" is checked here; ReadItemIntoDataModel reads its
                // properties.
                if (!root.TryGetProperty("item", out var item)) throw new BadRequestException(new Error { Code = "BadRequest", Target = TargetPrefix + "import", Message = L("CaptureApi.Val.MissingItemProperty")  });

                // The name must match exactly and belong to the current tenant.
                var configuration = await _importConfigurationApiRepository.FirstOrDefaultAsync(x => x.Name == configurationName && x.TenantId == tenantId);
                if (configuration is null) throw new BadRequestException(new Error { Code = "BadRequest", Target = TargetPrefix + "import", Message = L("ImportConfigurationApi.Msg.NotFoundByName", configurationName) });
                // A configuration already flagged invalid is rejected before any repository work,
                // and the stored InvalidationReason is returned as the error detail.
                if (!configuration.IsValid) throw new StatusCodeException(
                        new Error
                        {
                            Code = "ConfigurationInvalidated",
                            Target = TargetPrefix + "import",
                            Message = L("CaptureApi.Val.ConfigurationInvalidated", configuration.Name),
                            Details = new ErrorCollection
                            {
                                new Error { Code = "ConfigurationInvalidatedReason", Target = TargetPrefix + "import", Message = configuration.InvalidationReason }
                            },
                        }, StatusCodes.Status409Conflict);

                var repositoryDiscoverer = new RepositoryDiscoverer();
                var repository = await repositoryDiscoverer.FindAsync(tenantId, configuration.RepositoryName);
                if (repository is null)
                {
                    // Marks the configuration invalid and saves it before throwing, so once the
                    // change is stored, later requests stop at the IsValid check above.
                    configuration.IsValid = false;
                    configuration.InvalidationReason = L("CaptureApi.InvalidationReason.ReposioryNotFound");
                    await _importConfigurationApiRepository.UpdateAsync(configuration);
                    await CurrentUnitOfWork.SaveChangesAsync();
                    throw new StatusCodeException(
                        new Error
                        {
                            Code = "RepositoryNotFound",
                            Target = TargetPrefix + "import",
                            Message = L("CaptureApi.Val.Repository.NotFound", configuration.Name),
                        }, StatusCodes.Status409Conflict);
                }
                // The stored configuration JSON supplies the column mappings used by validation
                // and item reading.
                var cnfg = configuration.SerializedImportConfiguration.DeserializeFromJson<ApiImportConfiguration>();
                // This checks the import configuration and if it is no longer valid it then updates the underlying record
                var (dataServiceType, columnOptions) = await GetRepositoryDataServiceTypeAndColumnOptionsAsync(tenantId, repository);
                // ValidateConfiguration sets IsValid and InvalidationReason on the entity itself;
                // those changes are saved here before the 409 is thrown.
                if (!ValidateConfiguration(configuration, cnfg, repository, columnOptions))
                {
                    await _importConfigurationApiRepository.UpdateAsync(configuration);
                    await CurrentUnitOfWork.SaveChangesAsync();
                    throw new StatusCodeException(
                        new Error
                        {
                            Code = "ConfigurationInvalidated",
                            Target = TargetPrefix + "import",
                            Message = L("CaptureApi.Val.ConfigurationInvalidated", configuration.Name),
                            Details = new ErrorCollection
                            {
                                new Error { Code = "ConfigurationInvalidatedReason", Target = TargetPrefix + "import", Message = configuration.InvalidationReason }
                            },
                        }, StatusCodes.Status409Conflict);
                }

                // Throws one ValidationException that holds every column error, which the first
                // catch below turns into a 400.
                var model = ReadItemIntoDataModel(cnfg, repository, item);
                // The id has the form "guid:userId@tenantId", for example "…:7@3". A null user id
                // leaves that part empty, as in "…:@3".
                var executionId = $"{Guid.NewGuid()}:{userId}@{tenantId}";
                // Resolves the data service by the concrete type the repository service reported,
                // and releases it after the upsert even if the upsert throws.
                var dataServices = Abp.Dependency.IocManager.Instance.Resolve<IDataServices>(dataServiceType);
                try
                {
                    dataServices.Upsert(tenantId, userId, model, executionId, TargetPrefix + "import");
                }
                finally
                {
                    Abp.Dependency.IocManager.Instance.Release(dataServices);
                }
                // Raised only after the upsert returns; the event's Data carries the target path,
                // not the item.
                await EventBus.TriggerAsync(new ApiDataCaptureImportCompletedEventData
                {
                    UserId = userId,
                    TenantId = tenantId,
                    RepositoryName = repository.Name,
                    ExecutionId = executionId,
                    Data = (TargetPrefix + "import"),
                });

                // OkResult returns a bare 200 with no body.
                return new OkResult();
            }
            catch (ValidationException x)
            {
                // Builds a 400 whose Details has one entry per inner error, so per-column problems
                // collected by ReadItemIntoDataModel are all reported together.
                Logger.Warn($"{TargetPrefix}import failed with ValidationException", x);
                var error = new Error { Code = "ValidationException", Target = TargetPrefix + "import", Message = x.Message };
                x.Errors.ForEach(err => error.Details.Add(new Error { Code = "ValidationException", Target = TargetPrefix + "import", Message = err.Message }));
                return new ObjectResult(error) { StatusCode = StatusCodes.Status400BadRequest };
            }
            catch (PeltafenComplianceException x)
            {
                Logger.Warn($"{TargetPrefix}import failed with PeltafenComplianceException", x);
                // PeltafenComplianceException is reported as a 409 with the code
                // "SaveChangesFailed" and the exception's message.
                return new ObjectResult(new Error { Code = "SaveChangesFailed", Target = TargetPrefix + "import", Message = x.Message })
                {
                    StatusCode = StatusCodes.Status409Conflict,
                };
            }
            catch (StatusCodeException x)
            {
                Logger.Warn($"{TargetPrefix}import failed with StatusCodeException", x);
                // Returns the Error and status carried by the exception, such as the 409s thrown
                // above.
                return new ObjectResult(x.Error) { StatusCode = x.StatusCode };
            }
            catch (Exception x)
            {
                Logger.Error($"{TargetPrefix}import failed!", x);
                // Any other exception is logged as an error and handed to InternalServerError for
                // the target.
                return InternalServerError(TargetPrefix + "import", x);
            }
        }

        /// <summary>
        /// Parses the body and pulls out a non-blank string "configurationName", converting every
        /// failure into a BadRequestException with the code "InvalidJsonDocument". The caller owns
        /// and disposes the returned document.
        /// </summary>
        private JsonDocument LoadJsonDocumentAndGetConfigurationName(string target, string json, out string configurationName)
        {
            configurationName = "";
            try
            {
                var result = JsonDocument.Parse(json);
                // GetProperty throws KeyNotFoundException when the property is absent; the catch
                // below maps that to the same error as a blank name.
                var item = result.RootElement.GetProperty("configurationName");
                // A non-string value, such as a number, leaves the name empty and falls into the
                // blank-name error.
                if (item.ValueKind == JsonValueKind.String) configurationName = item.GetString();
                if (string.IsNullOrWhiteSpace(configurationName)) throw new BadRequestException(new Error { Code = "InvalidJsonDocument", Target = target, Message = L("CaptureApi.Val.MissingConfigurationName") });
                return result;
            }
            catch (KeyNotFoundException)
            {
                throw new BadRequestException(new Error { Code = "InvalidJsonDocument", Target = target, Message = L("CaptureApi.Val.MissingConfigurationName") });
            }
            catch(JsonException x)
            {
                // Malformed JSON reports the parser's own message.
                throw new BadRequestException(new Error { Code = "InvalidJsonDocument", Target = target, Message = x.Message });
            }
        }

        /// <summary>
        /// Reads one JSON element as the given data type, with the same range and length rules as
        /// ConvertToDataType. It returns null when the element does not fit the type, so callers
        /// can fall back to a default or report a missing column.
        /// </summary>
        private object ReadElementData(RepositoryColumn col, DataType dataType, bool trimLeadingZeros, JsonElement element)
        {
            switch (dataType)
            {
                case DataType.SignedInteger64Bit:
                case DataType.Number:
                case DataType.Long:
                case DataType.Id:
                case DataType.BigInt:
                    {
                        // TryGetInt64 succeeds only for a whole JSON number that fits in a long. A
                        // fractional number such as 3.5 returns null.
                        if (element.TryGetInt64(out long result))
                        {
                            var min = col.Validation.MinValue.HasValue ? Convert.ToInt64(col.Validation.MinValue.Value) : long.MinValue;
                            var max = col.Validation.MaxValue.HasValue ? Convert.ToInt64(col.Validation.MaxValue.Value) : long.MaxValue;
                            if(min != long.MinValue || max != long.MaxValue)
                            {
                                if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                            }
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                case DataType.Binary:
                    return null;
                case DataType.Boolean:
                    // Only a JSON true gives true; false, null, strings and numbers all give
                    // false. Because this is never null, a present Boolean property never falls
                    // back to a default or triggers the required-column error.
                    if (element.ValueKind == JsonValueKind.True) return true;
                    else return false;
                case DataType.Date:
                case DataType.DateTime:
                    {
                        // TryGetDateTime accepts ISO 8601 strings, so unlike ConvertToDataType a
                        // time part is kept.
                        if (element.TryGetDateTime(out DateTime result)) return result;
                        else return null;
                    }
                case DataType.Decimal:
                case DataType.Money:
                    {
                        // TryGetDecimal keeps the JSON number's exact decimal digits before the
                        // range check.
                        if (element.TryGetDecimal(out decimal result))
                        {
                            var min = col.Validation.MinValue.HasValue ? col.Validation.MinValue.Value : decimal.MinValue;
                            var max = col.Validation.MaxValue.HasValue ? col.Validation.MaxValue.Value : decimal.MaxValue;
                            if (min != decimal.MinValue || max != decimal.MaxValue)
                            {
                                if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                            }
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                case DataType.Double:
                    {
                        // Unlike the integer and decimal branches, out-of-range doubles never
                        // reach here as null; any finite JSON number parses and is then
                        // range-checked.
                        if (element.TryGetDouble(out double result))
                        {
                            var min = col.Validation.MinValue.HasValue ? Convert.ToDouble(col.Validation.MinValue.Value) : double.MinValue;
                            var max = col.Validation.MaxValue.HasValue ? Convert.ToDouble(col.Validation.MaxValue.Value) : double.MaxValue;
                            if (min != double.MinValue || max != double.MaxValue)
                            {
                                if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                            }
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                case DataType.Integer32Bit:
                case DataType.MultipleCategoresSelector:
                case DataType.Int:
                case DataType.Integer:
                case DataType.INT:
                case DataType.Int32:
                // The Sos providers name their int ids (EmpresaId, CuentaEmpresaId) Byte.
                case DataType.Byte:
                    {
                        // The same int reading applies to every type listed above. For example,
                        // 3000000000 does not fit an int and returns null.
                        if (element.TryGetInt32(out int result))
                        {
                            var min = col.Validation.MinValue.HasValue ? Convert.ToInt32(col.Validation.MinValue.Value) : int.MinValue;
                            var max = col.Validation.MaxValue.HasValue ? Convert.ToInt32(col.Validation.MaxValue.Value) : int.MaxValue;
                            if (min != int.MinValue || max != int.MaxValue)
                            {
                                if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                            }
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                case DataType.LongString:
                case DataType.String:
                case DataType.FullText:
                    {
                        // Only JSON strings are read; a number or boolean given for a string
                        // column returns null.
                        if (element.ValueKind == JsonValueKind.String)
                        {
                            // Whitespace is trimmed before quote stripping, so " \"abc\" " becomes
                            // abc.
                            var result = (element.GetString() ?? "").Trim();
                            if (result.StartsWith('"')) result = result.TrimStart('"');
                            if (result.EndsWith('"')) result = result.TrimEnd('"');
                            // Empty or whitespace-only text becomes null, so defaults and
                            // required-column checks treat it as missing.
                            if(string.IsNullOrWhiteSpace(result)) return null;
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                case DataType.SignedInteger16Bit:
                    {
                        if (element.TryGetInt16(out short result))
                        {
                            var min = col.Validation?.MinValue != null ? Convert.ToInt16(col.Validation.MinValue.Value) : short.MinValue;
                            var max = col.Validation?.MaxValue != null ? Convert.ToInt16(col.Validation.MaxValue.Value) : short.MaxValue;
                            if (min != short.MinValue || max != short.MaxValue)
                            {
                                if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                            }
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                case DataType.Text:
                case DataType.UnicodeString:
                case DataType.MultilineText:
                case DataType.NVarChar:
                case DataType.NVARCHAR:
                case DataType.Guid:
                    {
                        // Options columns are also read through this branch, with trimLeadingZeros
                        // false, before their values are matched.
                        if (element.ValueKind == JsonValueKind.String)
                        {
                            var result = (element.GetString() ?? "").Trim();
                            if (result.StartsWith('"')) result = result.TrimStart('"');
                            if (result.EndsWith('"')) result = result.TrimEnd('"');
                            // Used only when the column mapping asks for it. For example, "000123"
                            // becomes "123", while "000" becomes empty and returns null.
                            if (trimLeadingZeros) result = result.TrimStart('0');
                            if (string.IsNullOrWhiteSpace(result)) return null;
                            // Length is checked after trimming and zero stripping. With a
                            // CharacterLength of 5, "abcdef" throws while "00abc" trimmed to "abc"
                            // passes.
                            if (col.CharacterLength != null && col.CharacterLength < result.Length) throw new ValidationException(L("CaptureApi.Val.ValidationException.CharacterDataTooLong", col.Name, col.CharacterLength));
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                case DataType.UnsignedInteger8Bit:
                case DataType.Options:
                    {
                        // Only whole JSON numbers from 0 to 255 are read; anything else returns
                        // null.
                        if (element.TryGetByte(out byte result))
                        {
                            var min = col.Validation?.MinValue != null ? Convert.ToByte(col.Validation.MinValue.Value) : byte.MinValue;
                            var max = col.Validation?.MaxValue != null ? Convert.ToByte(col.Validation.MaxValue.Value) : byte.MaxValue;
                            if (min != byte.MinValue || max != byte.MaxValue)
                            {
                                if (result < min || result > max) throw new ValidationException(L("CaptureApi.Val.ValidationException.OutOfRange", col.Name, min, max));
                            }
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
            }
            return null;
        }

        /// <summary>
        /// Builds one loose record from the item, keyed by column name, over the repository's
        /// non-internal columns. Each column's value comes from the item property, the mapping's
        /// constant, its default or its option mappings, in that order of precedence. All errors
        /// are collected so the caller sees every bad column at once.
        /// </summary>
        private IDataModel ReadItemIntoDataModel(ApiImportConfiguration cnfg, Repository repository, JsonElement item)
        {
            IDataModel record = new LooseDataModel();
            // Acts as a container: per-column errors are added to its Errors list, and it is
            // thrown only if that list is non-empty.
            var validationException = new ValidationException(L("CaptureApi.Val.ValidationException"));
            foreach (var col in repository.Columns.Where(x => x.IsInternal == false))
            {
                try
                {
                    // The property name is the column name passed through ToLowerCamelCase.
                    // TryGetProperty matches names case-sensitively, so other casings count as
                    // absent.
                    var camel = col.ColumnName.ToLowerCamelCase();
                    if (item.TryGetProperty(camel, out var element))
                    {
                        // Mappings are matched on the exact column name, and the first match is
                        // used.
                        var mapping = cnfg.ColumnMappings.FirstOrDefault(x => x.ColumnName == col.ColumnName);
                        // An options column that has no mapping is never filled from the item; its
                        // value is ignored, and only a key or mandatory column reports an error.
                        if (col.HasOptions)
                        {
                            if (mapping is object)
                            {
                                if(mapping.ConstantValue.IsPresent())
                                {
                                    // A constant in the mapping wins over whatever the item sends;
                                    // it is also applied when the property is absent.
                                    record[col.ColumnName] = ConvertToDataType(col, col.DataType, mapping.ConstantValue);
                                }
                                else
                                {
                                    // The value is read as text whatever the column type, so only
                                    // a JSON string can be mapped; a JSON number reads as null and
                                    // falls to the default branch.
                                    var value = ReadElementData(col, DataType.Text, false, element);
                                    if (value is object)
                                    {
                                        OptionMapping valueMapping = null;
                                        // The converted value is compared by exact, case-sensitive
                                        // string equality with each option mapping's input values.
                                        var stringValue = Convert.ToString(value);
                                        foreach (var om in mapping.OptionsMappings)
                                        {
                                            // Option mappings are searched in list order and the
                                            // first whose InputValues contains the text wins. For
                                            // example, with {InputValues ["Y","Yes"], Value "1"},
                                            // the input "Yes" stores ConvertToDataType("1").
                                            if (om.InputValues.Any(x => x == stringValue))
                                            {
                                                valueMapping = om;
                                                break;
                                            }
                                        }
                                        if (valueMapping is object)
                                        {
                                            // The mapped value is converted to the column's real
                                            // type, so range rules apply to the option value, not
                                            // to the input text.
                                            record[col.ColumnName] = ConvertToDataType(col, col.DataType, valueMapping.Value);
                                        }
                                        else
                                        {
                                            // An unmatched value adds an error but the loop
                                            // continues, so other columns are still checked.
                                            validationException.Errors.Add(new ValidationException(L("CaptureApi.Val.ValidationException.InvalidOptionMapping", stringValue, col.Name)));
                                        }
                                    }
                                    else if (mapping.DefaultValue.IsPresent())
                                    {
                                        // The default applies only when the item gave no usable
                                        // text (not a string, or blank after trimming), never when
                                        // the text simply matched no option.
                                        record[col.ColumnName] = ConvertToDataType(col, col.DataType, mapping.DefaultValue);
                                    }
                                    else if (col.KeyPosition > 0 || col.Validation.Mandatory)
                                    {
                                        validationException.Errors.Add(new ValidationException(L("CaptureApi.Val.ValidationException.MissingRequiredColumn", col.Name)));
                                    }
                                }
                            }
                            else if (col.KeyPosition > 0 || col.Validation.Mandatory)
                            {
                                validationException.Errors.Add(new ValidationException(L("CaptureApi.Val.ValidationException.MissingRequiredColumn", col.Name)));
                            }
                        }
                        else
                        {
                            // A column is required when it is part of the key (KeyPosition above
                            // zero) or marked Mandatory; an optional column with no value is just
                            // left out of the record.
                            if (mapping is object)
                            {
                                if (mapping.ConstantValue.IsPresent())
                                {
                                    record[col.ColumnName] = ConvertToDataType(col, col.DataType, mapping.ConstantValue);
                                }
                                else
                                {
                                    // Only mapped columns honour TrimLeadingZeros; unmapped
                                    // columns are read with it off.
                                    var value = ReadElementData(col, col.DataType, mapping.TrimLeadingZeros, element);
                                    if (value is object)
                                    {
                                        record[col.ColumnName] = value;
                                    }
                                    else if (mapping.DefaultValue.IsPresent())
                                    {
                                        record[col.ColumnName] = ConvertToDataType(col, col.DataType, mapping.DefaultValue);
                                    }
                                    else if (col.KeyPosition > 0 || col.Validation.Mandatory)
                                    {
                                        validationException.Errors.Add(new ValidationException(L("CaptureApi.Val.ValidationException.MissingRequiredColumn", col.Name)));
                                    }
                                }
                            }
                            else
                            {
                                // An unmapped, non-options column takes the item value as is, with
                                // no default to fall back on.
                                var value = ReadElementData(col, col.DataType, false, element);
                                if (value is object)
                                {
                                    record[col.ColumnName] = value;
                                }
                                else if (col.KeyPosition > 0 || col.Validation.Mandatory)
                                {
                                    validationException.Errors.Add(new ValidationException(L("CaptureApi.Val.ValidationException.MissingRequiredColumn", col.Name)));
                                }
                            }
                        }
                    }
                    else
                    {
                        // An absent property can still be filled: a constant takes precedence over
                        // a default.
                        var absentMapping = cnfg.ColumnMappings.FirstOrDefault(x => x.ColumnName == col.ColumnName);
                        // For example, a mapping with ConstantValue "A" and DefaultValue "B" gives
                        // "A"; with no constant it gives "B"; with neither, or no mapping at all,
                        // configured is null.
                        var configured = absentMapping is null ? null : (absentMapping.ConstantValue.IsPresent() ? absentMapping.ConstantValue : absentMapping.DefaultValue);
                        if (configured.IsPresent())
                        {
                            record[col.ColumnName] = ConvertToDataType(col, col.DataType, configured);
                        }
                        else if (col.KeyPosition > 0 || col.Validation.Mandatory)
                        {
                            validationException.Errors.Add(new ValidationException(L("CaptureApi.Val.ValidationException.MissingRequiredColumn", col.Name)));
                        }
                    }
                }
                catch(ValidationException x)
                {
                    // Range and length failures thrown by the conversions are caught per column,
                    // so one bad column does not stop the others from being checked.
                    validationException.Errors.Add(x);
                }
            }
            // One ValidationException carries all collected errors; for example, two bad columns
            // produce a single 400 with two details.
            if (validationException.Errors.Count > 0) throw validationException;
            return record;
        }

        /// <summary>
        /// Checks, for each non-internal options column, that its mapping's constant, default and
        /// option-mapping values are real options from the repository service. Each failure adds a
        /// reason line; if any line is added, the entity is flagged invalid with the lines joined
        /// as its reason. Columns without options are not checked here.
        /// </summary>
        private bool ValidateConfiguration(ImportConfigurationApi configuration, ApiImportConfiguration cnfg, Repository repository, IEnumerable<RepositoryColumnOptions> repositoryColumnOptions)
        {
            var sb = new StringBuilder(1024);
            foreach (var column in repository.Columns.Where(x => x.IsInternal == false))
            {
                if(column.HasOptions)
                {
                    var mapping = cnfg.ColumnMappings.FirstOrDefault(x => x.ColumnName == column.ColumnName);
                    if (mapping is object)
                    {
                        // Options are matched to columns by exact column name.
                        var options = repositoryColumnOptions.FirstOrDefault(x=>x.ColumnName == column.ColumnName);
                        // With no options available, no further check is made for this column;
                        // only this one reason line is added.
                        if(options is null || options.Options.Count==0)
                        {
                            sb.AppendLine(L("CaptureApi.InvalidationReason.NoAvailableOptions", column.Name));
                            continue;
                        }
                        // When a constant is set, the default and option mappings are not checked,
                        // since a constant always takes precedence during reading.
                        if (mapping.ConstantValue.IsPresent())
                        {
                            if (!options.Options.Any(x => x.Value == mapping.ConstantValue))
                            {
                                sb.AppendLine(L("CaptureApi.InvalidationReason.InvalidConstantValue", column.Name));
                            }
                        }
                        else
                        {
                            // An invalid default ends the checks for this column, so its option
                            // mappings are not also reported.
                            if (mapping.DefaultValue.IsPresent() && !options.Options.Any(x => x.Value == mapping.DefaultValue))
                            {
                                sb.AppendLine(L("CaptureApi.InvalidationReason.InvalidDefaultValue", column.Name));
                                continue;
                            }
                            // A mapping with neither a constant nor any option mappings is invalid
                            // even when it has a valid default.
                            if (mapping.OptionsMappings.Count == 0)
                            {
                                sb.AppendLine(L("CaptureApi.InvalidationReason.MissingOptionsMappings", column.Name));
                            }
                            else
                            {
                                // Each option mapping whose output value is not a real option adds
                                // its own line; for example, two bad mappings add the same reason
                                // twice.
                                foreach (var om in mapping.OptionsMappings)
                                {
                                    if (!options.Options.Any(x => x.Value == om.Value))
                                    {
                                        sb.AppendLine(L("CaptureApi.InvalidationReason.InvalidOptionMapping", column.Name));
                                    }
                                }
                            }
                        }
                    }
                    else if (column.KeyPosition > 0 || column.Validation.Mandatory)
                    {
                        sb.AppendLine(L("CaptureApi.InvalidationReason.MissingRequiredOptionsMappings", column.Name));
                    }
                }
            }
            // Only a non-empty reason flips the flag; an entity with no problems keeps its current
            // IsValid value.
            if(sb.Length > 0)
            {
                configuration.IsValid = false;
                configuration.InvalidationReason = sb.ToString();
            }
            // Returns the entity's flag rather than a local result; ImportAsync calls this only
            // after checking that the flag is set, so false here means a problem was found.
            return configuration.IsValid;
        }
    }
}
