/*
 * Base class for tenant-side import services that turns raw text fields into typed column values
 * and keeps a resume point for each import. The constructor checks and stores the import
 * configuration, target repository, column options, tenant, user, execution id and raw data, and
 * derived classes read them through protected properties. CaptureColumnData converts one field by
 * the column's DataType, applying range, mandatory and length rules and throwing
 * InputFileException tagged with the input line number. GetDataServiceType asks every registered
 * IRepositoryServices which one serves the repository. The three position methods share one
 * ImportProcessPosition row keyed by execution id plus file name, each in its own unit of work.
 */
using Abp.Dependency;
using Abp.Domain.Services;
using Abp.EntityFrameworkCore.Uow;
using Abp.MultiTenancy;
using Abp.Zero.Configuration;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.Data.Capture.Services
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class ImportServiceBase : DomainService, ITransientDependency
    {
        protected const Int32 BufferSize = 500000;

        /// <summary>
        /// Read lazily and cached per instance, with -1 meaning "not read yet". A missing or
        /// non-integer tenant setting gives 10. A stored value of -1 keeps the cached field at its
        /// initial value, so the setting is read again on every access.
        /// </summary>
        protected Int32 MaxInputFileErrors
        {
            get
            {
                if (_maxInputFileError == -1)
                {
                    // The constructor has already run the tenant id through
                    // ThrowHelper.EnsureTenantId, and this line depends on it having a value.
                    if (!Int32.TryParse(SettingManager.GetSettingValueForTenant("Data.Tenant.MaxInputFileErrors", _tenantId!.Value), out var maxValue)) { maxValue = 10; }
                    _maxInputFileError = maxValue;
                }

                return _maxInputFileError;
            }
        }
        private Int32 _maxInputFileError = -1;
        /// <summary>
        /// Matched by exact string equality against the field after quote trimming, before any date
        /// parsing, so these texts become null, or MissingRequiredData when the column is
        /// mandatory.
        /// </summary>
        protected readonly String[] nullDateTimeData = new[] { "00000000", "31129999", "12319999", "99991231", "99993112", "01011753", "17530101", "01/01/1753", "1753/01/01", "31/12/9999", "12/31/9999", "9999/12/31", "9999/31/12" };

        /// <summary>
        /// Throws ArgumentNullException for a null configuration, repository or column options, and
        /// ArgumentException for a blank execution id. The data argument is stored without any
        /// check.
        /// </summary>
        protected ImportServiceBase(PlainTextImportConfiguration configuration, Repository repository, IEnumerable<RepositoryColumnOptions> repositoryColumnsOptions, Int32? tenantId, Int64? userId, String executionId, string data)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            ThrowHelper.EnsureUserId(userId);

            // Sets the source that the L(...) message lookups below read from.
            LocalizationSourceName = "Data";

            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _repositoryColumnsOptions = repositoryColumnsOptions ?? throw new ArgumentNullException(nameof(repositoryColumnsOptions));
            _tenantId = tenantId;
            _userId = userId;
            if (String.IsNullOrWhiteSpace(executionId)) { throw new ArgumentException($"'{nameof(executionId)}' cannot be null or whitespace.", nameof(executionId)); }
            _executionId = executionId;
            _data = data;
        }
        private readonly PlainTextImportConfiguration _configuration;
        protected PlainTextImportConfiguration Configuration
        {
            get { return _configuration; }
        }
        private readonly Repository _repository;
        protected Repository Repository
        {
            get { return _repository; }
        }
        private readonly IEnumerable<RepositoryColumnOptions> _repositoryColumnsOptions;
        protected IEnumerable<RepositoryColumnOptions> RepositoryColumnsOptions
        {
            get { return _repositoryColumnsOptions; }
        }
        private readonly Int32? _tenantId;
        protected Int32? TenantId
        {
            get { return _tenantId; }
        }
        private readonly Int64? _userId;
        protected Int64? UserId
        {
            get { return _userId; }
        }
        private readonly String _executionId;
        protected String ExecutionId
        {
            get { return _executionId; }
        }
        private readonly String _data;
        protected String Data
        {
            get { return _data; }
        }
        /// <summary>
        /// Returns null for blank or whitespace input without checking Mandatory, and null for
        /// Binary and for any data type not listed. Text that fails to parse as a number yields
        /// null, or MissingRequiredData when Mandatory is true, so it is reported as missing and
        /// not as badly formatted. Range errors carry the column name and both bounds.
        /// </summary>
        protected Object? CaptureColumnData(RepositoryColumn col, PlainTextColumnMapping map, Int64 ln, String chunck)
        {
            if (!String.IsNullOrWhiteSpace(chunck))
            {
                // TrimStart and TrimEnd strip every leading and trailing quote, not just one, so
                // ""abc" becomes abc. A field made only of quotes ends up empty, and each branch
                // below then treats it as unparsable or blank.
                if (chunck.StartsWith('"')) { chunck = chunck.TrimStart('"'); }
                if (chunck.EndsWith('"')) { chunck = chunck.TrimEnd('"'); }

                switch (col.DataType)
                {
                    case DataType.BigInt:
                    case DataType.Number:
                    case DataType.Long:
                    case DataType.Id:
                        // Parses with the current culture and integer style, so group separators
                        // are rejected. For example "1,000" fails and goes to the else branch.
                        if (Int64.TryParse(chunck, out var esb))
                        {
                            // Unset bounds default to the type's full range. A configured bound
                            // that does not fit the target type makes Convert throw
                            // OverflowException, for example a MaxValue of 300 on a TinyInt
                            // column.
                            var minValue = col.Validation?.MinValue != null ? Convert.ToInt64(col.Validation.MinValue.Value) : Int64.MinValue;
                            var maxValue = col.Validation?.MaxValue != null ? Convert.ToInt64(col.Validation.MaxValue.Value) : Int64.MaxValue;

                            // The check runs when at least one bound is configured. For example,
                            // MinValue 1 with no MaxValue gives the range [1, Int64.MaxValue], and
                            // an input of 0 throws ValueOutOfRange for line ln.
                            if (minValue != Int64.MinValue || maxValue != Int64.MaxValue)
                            {
                                if (esb < minValue || esb > maxValue) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.ValueOutOfRange"), col.Name, minValue, maxValue)); }
                            }

                            return esb;
                        }
                        else
                        {
                            if (col.Validation?.Mandatory == true) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.MissingRequiredData"), col.Name)); }
                            else { return null; }
                        }
                    case DataType.Binary: return null;
                    case DataType.Boolean:
                    // Returns true only for "1", or for T, V or TRUE in any case. Any other
                    // non-blank text, such as "yes" or "0", gives false. It never returns null
                    // here and ignores Mandatory.
                    case DataType.Bool: return "1".Equals(chunck) || "T".Equals(chunck, StringComparison.OrdinalIgnoreCase) || "V".Equals(chunck, StringComparison.OrdinalIgnoreCase) || "TRUE".Equals(chunck, StringComparison.OrdinalIgnoreCase);
                    case DataType.Date:
                    case DataType.DateTime:
                        if (!nullDateTimeData.Any(x => x == chunck))
                        {
                            // Without an InputFormat the field must be a two-digit day, a
                            // two-digit month and a four-digit year, separated by slashes.
                            var dateFormat = String.IsNullOrWhiteSpace(map.InputFormat) ? "dd/MM/yyyy" : map.InputFormat;

                            // ParseExact with DateTimeStyles.None requires the whole field to
                            // match the format, so leading or trailing spaces make parsing fail.
                            if (DateTime.TryParseExact(chunck, dateFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out var dt))
                            {
                                return dt;
                            }
                            else
                            {
                                // A date that cannot be parsed reports InvalidDateValue, while a
                                // date from the null list reports MissingRequiredData.
                                if (col.Validation?.Mandatory == true) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.InvalidDateValue"), col.Name)); }
                                else { return null; }
                            }
                        }
                        else
                        {
                            if (col.Validation?.Mandatory == true) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.MissingRequiredData"), col.Name)); }
                            else { return null; }
                        }
                    case DataType.Decimal:
                    case DataType.Money:
                        {
                            // The decimal separator comes from the mapping's sample format. If the
                            // format contains any '.', the separator is '.', otherwise ','. For
                            // example, with format "123,45" the field "12,5" parses as 12.5.
                            var inputFormat = String.IsNullOrWhiteSpace(map?.InputFormat) ? "123.45" : map.InputFormat;
                            var nfi = new NumberFormatInfo();
                            nfi.NumberDecimalSeparator = inputFormat.Contains('.') ? "." : ",";
                            // An empty group separator means no thousands grouping is accepted.
                            // NumberStyles.Number still allows surrounding whitespace, a sign and
                            // a decimal point.
                            nfi.NumberGroupSeparator = "";
                            if (Decimal.TryParse(chunck, NumberStyles.Number, nfi, out var esl))
                            {
                                // Decimal bounds are used as stored. The Double branch below
                                // converts them.
                                var minValue = col.Validation?.MinValue != null ? col.Validation.MinValue.Value : Decimal.MinValue;
                                var maxValue = col.Validation?.MaxValue != null ? col.Validation.MaxValue.Value : Decimal.MaxValue;

                                if (minValue != Decimal.MinValue || maxValue != Decimal.MaxValue)
                                {
                                    if (esl < minValue || esl > maxValue) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.ValueOutOfRange"), col.Name, minValue, maxValue)); }
                                }

                                return esl;
                            }
                            else
                            {
                                if (col.Validation?.Mandatory == true) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.MissingRequiredData"), col.Name)); }
                                else { return null; }
                            }
                        }
                    case DataType.Double:
                        {
                            // Uses the same separator rule as the Decimal branch: any '.' in the
                            // format selects '.', otherwise ','.
                            var inputFormat = String.IsNullOrWhiteSpace(map?.InputFormat) ? "123.45" : map.InputFormat;
                            var nfi = new NumberFormatInfo();
                            nfi.NumberDecimalSeparator = inputFormat.Contains('.') ? "." : ",";
                            nfi.NumberGroupSeparator = "";
                            if (Double.TryParse(chunck, NumberStyles.Number, nfi, out var esl))
                            {
                                var minValue = col.Validation?.MinValue != null ? Convert.ToDouble(col.Validation.MinValue.Value) : Double.MinValue;
                                var maxValue = col.Validation?.MaxValue != null ? Convert.ToDouble(col.Validation.MaxValue.Value) : Double.MaxValue;

                                if (minValue != Double.MinValue || maxValue != Double.MaxValue)
                                {
                                    if (esl < minValue || esl > maxValue) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.ValueOutOfRange"), col.Name, minValue, maxValue)); }
                                }

                                return esl;
                            }
                            else
                            {
                                if (col.Validation?.Mandatory == true) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.MissingRequiredData"), col.Name)); }
                                else { return null; }
                            }
                        }
                    case DataType.Int:
                    case DataType.MultipleCategoresSelector:
                    case DataType.Integer:
                    case DataType.INT:
                    case DataType.Int32:
                    // The Sos providers name their int ids (EmpresaId, CuentaEmpresaId) Byte.
                    case DataType.Byte:
                        // Byte and MultipleCategoresSelector columns also go through Int32
                        // parsing, so a Byte column accepts values above 255 unless Validation
                        // limits them.
                        if (Int32.TryParse(chunck, out var esi))
                        {
                            var minValue = col.Validation?.MinValue != null ? Convert.ToInt32(col.Validation.MinValue.Value) : Int32.MinValue;
                            var maxValue = col.Validation?.MaxValue != null ? Convert.ToInt32(col.Validation.MaxValue.Value) : Int32.MaxValue;

                            if (minValue != Int32.MinValue || maxValue != Int32.MaxValue)
                            {
                                if (esi < minValue || esi > maxValue) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.ValueOutOfRange"), col.Name, minValue, maxValue)); }
                            }

                            return esi;
                        }
                        else
                        {
                            if (col.Validation?.Mandatory == true) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.MissingRequiredData"), col.Name)); }
                            else { return null; }
                        }
                    case DataType.NChar:
                    case DataType.NVarChar:
                    case DataType.NVarCharMax:
                        {
                            // Also catches a field that became empty after quote stripping.
                            if (String.IsNullOrWhiteSpace(chunck)) { return null; }

                            // CharacterLength is compared with the length after quote trimming.
                            // For example, with CharacterLength 10 an 11-character value throws
                            // CharacterDataTooLong, and a 10-character value passes.
                            if (col.CharacterLength != null && col.CharacterLength < chunck.Length) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.CharacterDataTooLong"), col.Name)); }

                            return chunck;
                        }
                    case DataType.SmallInt:
                        // The value must fit in Int16, so 40000 fails the parse and is then
                        // handled as missing data.
                        if (Int16.TryParse(chunck, out var ess))
                        {
                            var minValue = col.Validation?.MinValue != null ? Convert.ToInt16(col.Validation.MinValue.Value) : Int16.MinValue;
                            var maxValue = col.Validation?.MaxValue != null ? Convert.ToInt16(col.Validation.MaxValue.Value) : Int16.MaxValue;

                            if (minValue != Int16.MinValue || maxValue != Int16.MaxValue)
                            {
                                if (ess < minValue || ess > maxValue) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.ValueOutOfRange"), col.Name, minValue, maxValue)); }
                            }

                            return ess;
                        }
                        else
                        {
                            if (col.Validation?.Mandatory == true) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.MissingRequiredData"), col.Name)); }
                            else { return null; }
                        }
                    case DataType.Text:
                    case DataType.VarChar:
                    case DataType.MultilineText:
                    case DataType.NVARCHAR:
                    // Guid columns are handled as plain text, so the format of the value is not
                    // checked.
                    case DataType.Guid:
                    case DataType.String:
                    case DataType.FullText:
                        {
                            if (String.IsNullOrWhiteSpace(chunck)) { return null; }

                            // Uses the same length rule as the N-types branch above.
                            if (col.CharacterLength != null && col.CharacterLength < chunck.Length) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.CharacterDataTooLong"), col.Name)); }

                            return chunck;
                        }
                    case DataType.TinyInt:
                    case DataType.Options:
                        // Byte parsing rejects negative numbers and anything above 255, and these
                        // are then handled as missing data, not as out of range.
                        if (Byte.TryParse(chunck, out var esy))
                        {
                            var minValue = col.Validation?.MinValue != null ? Convert.ToByte(col.Validation.MinValue.Value) : Byte.MinValue;
                            var maxValue = col.Validation?.MaxValue != null ? Convert.ToByte(col.Validation.MaxValue.Value) : Byte.MaxValue;

                            if (minValue != Byte.MinValue || maxValue != Byte.MaxValue)
                            {
                                if (esy < minValue || esy > maxValue) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.ValueOutOfRange"), col.Name, minValue, maxValue)); }
                            }

                            return esy;
                        }
                        else
                        {
                            if (col.Validation?.Mandatory == true) { throw new InputFileException(ln, String.Format(L("Data.Capture.InputFile.Val.MissingRequiredData"), col.Name)); }
                            else { return null; }
                        }
                    default: return null;
                }
            }
            else { return null; }
        }
        /// <summary>
        /// Resolves every IRepositoryServices and returns the service type of the first one that
        /// claims the repository for the current tenant. Resolution order decides the winner when
        /// several claim it. Each async check is waited on synchronously. The finally block
        /// releases every resolved instance in reverse order, whether a type is returned or the
        /// InvalidOperationException is thrown.
        /// </summary>
        protected Type GetDataServiceType(Repository repository)
        {
            var services = IocManager.Instance.ResolveAll<IRepositoryServices>();
            try
            {
                foreach (var service in services)
                {
                    if (service.DoesServiceRepositoryAsync(_tenantId, repository.Name).GetAwaiter().GetResult()) { return service.GetRepositoryDataServiceType(repository.Name); }
                }

                throw new InvalidOperationException("Unable to find the data service type for repository: " + repository.Name + ".");
            }
            finally { for (var i = services.Length - 1; i >= 0; i--) { IocManager.Instance.Release(services[i]); } }
        }
        /// <summary>
        /// Returns 0 when no row exists for this execution id and file name, so a caller with no
        /// saved position starts from 0.
        /// </summary>
        protected Int64 GetLastImportedPosition(Int32? tenantId, String executionId, String fullFileName)
        {
            Int64 li = 0L;

            using (var handle = UnitOfWorkManager.Begin())
            {
                // Queries run for the given tenant instead of whatever tenant the ambient session
                // has.
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    using (var ctx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        // The query has no ordering, so if duplicate rows exist the row returned
                        // is not determined.
                        var ipp = ctx.ImportProcessPosition.FirstOrDefault(x => x.ExecutionId == executionId && x.FullFileName == fullFileName);

                        if (ipp != null) { li = ipp.LastImportedPosition; }

                        // Completes the unit of work before it is disposed. Without this the unit
                        // of work is not committed.
                        handle.Complete();
                    }
                }
            }

            return li;
        }
        /// <summary>
        /// Deletes at most one matching row, so after it runs GetLastImportedPosition returns 0 for
        /// this key unless duplicate rows remain. Does nothing when no row exists.
        /// </summary>
        protected void RemoveLastImportedPosition(Int32? tenantId, String executionId, String fullFileName)
        {
            using (var handle = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    using (var ctx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        var ipp = ctx.ImportProcessPosition.FirstOrDefault(x => x.ExecutionId == executionId && x.FullFileName == fullFileName);

                        if (ipp != null) 
                        { 
                            ctx.ImportProcessPosition.Remove(ipp);
                            // Saves at once inside this unit of work, before Complete commits it.
                            ctx.SaveChanges();
                        }

                        handle.Complete();
                    }
                }
            }
        }
        /// <summary>
        /// Upsert on the execution id plus file name key: updates the first matching row, or adds
        /// one when none exists. The new position is written as given, with no check that it moves
        /// forward.
        /// </summary>
        protected void SetLastImportedPosition(Int32? tenantId, String executionId, String fullFileName, Int64 lastImportedPosition)
        {
            using (var handle = UnitOfWorkManager.Begin())
            {
                using (UnitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    using (var ctx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>())
                    {
                        var ipp = ctx.ImportProcessPosition.FirstOrDefault(x => x.ExecutionId == executionId && x.FullFileName == fullFileName);

                        if (ipp != null) 
                        {
                            ipp.LastImportedPosition = lastImportedPosition;
                            // Marks the row as modified, so SaveChanges writes the new position.
                            ctx.ImportProcessPosition.Update(ipp); 
                        }
                        else 
                        {
                            ctx.ImportProcessPosition.Add(new ImportProcessPosition { ExecutionId = executionId, FullFileName = fullFileName, LastImportedPosition = lastImportedPosition }); 
                        }

                        // One save covers both the update path and the insert path, before
                        // Complete commits.
                        ctx.SaveChanges();

                        handle.Complete();
                    }
                }
            }
        }
    }
}
