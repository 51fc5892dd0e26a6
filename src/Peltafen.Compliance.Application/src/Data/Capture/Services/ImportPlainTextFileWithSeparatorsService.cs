/*
 * Imports a delimited plain-text file into a repository, one line per record, in batches that can
 * be resumed. Separator characters are built from the configuration, and the stream is decoded
 * with the configured encoding. Lines from the start row, or past a stored resume position, are
 * gathered up to BufferSize at a time. Each batch runs through Parallel.ForEach: a line is split
 * into fields, every column mapping picks a field by index and applies trimming, fallbacks,
 * defaults and option translation, and the model is upserted through a data service owned by the
 * worker thread. The last line read is stored after each batch and removed after an uncancelled
 * run to end of stream. Per-line errors are returned, or raised as
 * TooManyValidationErrorsException once they exceed MaxInputFileErrors.
 */
using Abp.Dependency;
using Abp.MultiTenancy;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Compliance.Data.Capture;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.Data.Capture.Services
{
    /// <summary>
    /// Marked for the tenant side in ABP and registered as transient, so each resolved instance
    /// carries one import's configuration, repository and identity.
    /// </summary>
    [MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    public class ImportPlainTextFileWithSeparatorsService : ImportServiceBase, ITransientDependency
    {
        /// <summary>
        /// Every argument is passed to ImportServiceBase, which exposes it as Configuration,
        /// Repository, RepositoryColumnsOptions, TenantId, UserId, ExecutionId or Data; nothing is
        /// stored here.
        /// </summary>
        public ImportPlainTextFileWithSeparatorsService(PlainTextImportConfiguration configuration, Repository repository, IEnumerable<RepositoryColumnOptions> repositoryColumnsOptions, int? tenantId, long? userId, string executionId, string data) : base(configuration, repository, repositoryColumnsOptions, tenantId, userId, executionId, data)
        {
        }

        /// <summary>
        /// Imports every valid line from the start row to end of stream and returns the per-line
        /// errors, unordered since they come from a ConcurrentBag. fullFileName keys the resume
        /// position; icFileName is used only in the too-many-errors message.
        /// </summary>
        public List<InputFileException> ImportPlainTextFileWithSeparators(string icFileName, string fullFileName, MemoryStream fileContent, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(icFileName))
            {
                throw new ArgumentException("'icFileName' cannot be null or whitespace.", "icFileName");
            }
            if (string.IsNullOrWhiteSpace(fullFileName))
            {
                throw new ArgumentException("'fullFileName' cannot be null or whitespace.", "fullFileName");
            }
            if (fileContent == null)
            {
                throw new ArgumentNullException("fileContent");
            }
            // Becomes the source of the PeltafenComplianceException wrapping unexpected Upsert
            // failures.
            var src = GetType().FullName + ".ImportPlainTextFileWithSeparators";
            // Each character of OtherSeparator becomes its own separator, followed by those
            // switched on by the flags: OtherSeparator "#" with CommaSeparator gives '#' and ','.
            // A whitespace-only OtherSeparator is ignored, so a space cannot be configured through
            // it.
            var seps = string.Empty;
            if (!string.IsNullOrWhiteSpace(Configuration.OtherSeparator))
            {
                seps += Configuration.OtherSeparator;
            }
            if (Configuration.TabSeparator)
            {
                seps += '\t';
            }
            if (Configuration.CommaSeparator)
            {
                seps += ',';
            }
            if (Configuration.PipeSeparator)
            {
                seps += '|';
            }
            if (Configuration.SemicolonSeparator)
            {
                seps += ';';
            }
            // With no separator configured the array is empty, and String.Split then splits on
            // whitespace characters.
            var separators = seps.ToCharArray();
            // ANSI selects code page 1252, UTF8 selects UTF-8, and every other EncodingKind
            // selects Encoding.Unicode (UTF-16 little-endian).
            var encoding = Configuration.Encoding == EncodingKind.ANSI ? Encoding.GetEncoding(1252) : Configuration.Encoding == EncodingKind.UTF8 ? Encoding.UTF8 : Encoding.Unicode;
            var lastImportedPosition = GetLastImportedPosition(TenantId, ExecutionId, fullFileName);
            var fromRow = lastImportedPosition > Configuration.FromRow ?
                          lastImportedPosition + 1 : Configuration.FromRow;
            long total;
            // Filled concurrently by the worker threads and read both by the error cap and for the
            // result.
            var inputFileExceptions = new ConcurrentBag<InputFileException>();
            var dataServicesType = GetDataServiceType(Repository);
            // Each worker thread resolves a separate IDataServices of the repository's data
            // service type the first time it needs one, so no instance serves two threads;
            // trackAllValues keeps all of them reachable for release in the finally block.
            var dataServicesThreadLocal = new ThreadLocal<IDataServices>(() =>
            {
                return IocManager.Instance.Resolve<IDataServices>(dataServicesType);
            }, trackAllValues: true);
            // The ceiling of 1.5 times ProcessorCount: 8 processors allow 12 parallel lines, 3
            // allow 5, and 1 allows 2.
            var doParallelDegree = Convert.ToInt32(Math.Ceiling(((double)Environment.ProcessorCount * 0.75d) * 2.0d));
            Logger.Warn($"Import process with MaxDegreeOfParallelism = {doParallelDegree}.");
            try
            {
                // A byte order mark in the stream overrides the chosen encoding with this
                // StreamReader constructor, and disposing the reader disposes fileContent too,
                // leaving the caller's stream closed.
                using (var sr = new StreamReader(fileContent, encoding))
                {
                    total = 0L;
                    PlainTextImportBuffer buffer = null;
                    long lineNumber = 0;
                    string lineContent = null;
                    // One pass per batch: fill, process in parallel, store progress; the loop
                    // stops after ReadLine returns null.
                    do
                    {
                        // Checked only between batches; lines already handed to Parallel.ForEach
                        // check the caller's token on their own.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }
                        if (buffer == null)
                        {
                            buffer = new PlainTextImportBuffer(BufferSize);
                        }
                        else
                        {
                            buffer.Clear();
                        }
                        // lineNumber advances for every physical line, skipped or not, so reported
                        // numbers and the stored position match the file. Leaving on a full buffer
                        // keeps lineContent non-null and the outer loop alive; 2500 importable
                        // lines with BufferSize 1000 give batches of 1000, 1000 and 500.
                        while ((lineContent = sr.ReadLine()) != null)
                        {
                            lineNumber++;
                            if (lineNumber >= fromRow)
                            {
                                buffer.Add(new PlainTextImportMemory(lineNumber, lineContent));
                                if (buffer.Count >= BufferSize)
                                {
                                    break;
                                }
                            }
                        }
                        // The batch is empty only at end of stream with nothing left at or past
                        // fromRow, and then no position is stored.
                        if (buffer.Count > 0)
                        {
                            Logger.Info($"Importing {buffer.Count} lines in parallel");
                            try
                            {
                                // Cancelled only by the error cap; kept apart from the caller's
                                // token so the catch below knows why the batch stopped.
                                using (var maxInputFileErrorCts = new CancellationTokenSource())
                                {
                                    var po = new ParallelOptions()
                                    {
                                        CancellationToken = maxInputFileErrorCts.Token,
                                        MaxDegreeOfParallelism = doParallelDegree
                                    };
                                    Parallel.ForEach(buffer, po,
                                        (item, loopState) =>
                                        {
                                            // Once the caller cancels, the rest of the batch
                                            // returns without importing.
                                            if (cancellationToken.IsCancellationRequested)
                                            {
                                                return;
                                            }
                                            // Splits on any separator character with no handling
                                            // of quotes: "a,,c" yields three fields with an empty
                                            // middle one, and a comma inside quotes still splits
                                            // the field.
                                            String[] chunks = item.LineContent.Split(separators);
                                            // Any column error clears doOk and blocks the upsert,
                                            // but the remaining columns are still checked, so one
                                            // line can add several errors.
                                            var doOk = true;
                                            var dataModel = new DictionaryDataModel(Repository);
                                            RepositoryColumn col;
                                            string chunck;
                                            foreach (PlainTextColumnMapping columnMapping in Configuration.ColumnMappings)
                                            {
                                                col = Repository[columnMapping.ColumnName];
                                                try
                                                {
                                                    // A non-blank ConstantValue is used as the column
                                                    // value directly, bypassing field lookup, defaults
                                                    // and option translation.
                                                    if (string.IsNullOrWhiteSpace(columnMapping.ConstantValue))
                                                    {
                                                        // Origin.Index is 0-based: the line "A;B;C" has
                                                        // fields 0 to 2, so Index 3 gives that line a
                                                        // MissingColumn error.
                                                        if (columnMapping.Origin.Index > chunks.Length - 1)
                                                        {
                                                            throw new InputFileException(item.LineNumber, string.Format(L("Data.Capture.InputFile.Val.MissingColumn"), columnMapping.Origin.Index));
                                                        }
                                                        chunck = chunks[columnMapping.Origin.Index].Trim();
                                                        if (columnMapping.TrimLeadingZeros)
                                                        {
                                                            // Strips leading zeros and any whitespace after
                                                            // them: "000120" gives "120", and "0000" gives an
                                                            // empty value that then goes to the alternates and
                                                            // default.
                                                            chunck = chunck.TrimStart(new char[] { '0' }).Trim();
                                                        }
                                                        // Alternate fields are consulted in order only when
                                                        // the primary field is blank; the first non-blank
                                                        // one is kept, and if all are blank chunck stays
                                                        // blank. An alternate index beyond the line's fields
                                                        // is an error even if a later alternate exists.
                                                        if (string.IsNullOrWhiteSpace(chunck) && columnMapping.AlternatedOrigins.Count > 0)
                                                        {
                                                            foreach (var aorig in columnMapping.AlternatedOrigins)
                                                            {
                                                                if (aorig.Index > chunks.Length - 1)
                                                                {
                                                                    throw new InputFileException(item.LineNumber, string.Format(L("Data.Capture.InputFile.Val.MissingColumn"), aorig.Index));
                                                                }
                                                                chunck = chunks[aorig.Index].Trim();
                                                                if (columnMapping.TrimLeadingZeros)
                                                                {
                                                                    chunck = chunck.TrimStart(new char[] { '0' }).Trim();
                                                                }
                                                                if (!string.IsNullOrWhiteSpace(chunck))
                                                                {
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        // For option columns, a blank value takes
                                                        // DefaultValue without translation. A blank value
                                                        // without a default fails only key or mandatory
                                                        // columns. A non-blank value must map to an allowed
                                                        // option.
                                                        if (col.HasOptions)
                                                        {
                                                            if (string.IsNullOrWhiteSpace(chunck) && columnMapping.DefaultValue.IsPresent())
                                                            {
                                                                chunck = columnMapping.DefaultValue;
                                                            }
                                                            else if (string.IsNullOrWhiteSpace(chunck))
                                                            {
                                                                if (col.KeyPosition > 0 || (col.Validation?.Mandatory ?? false))
                                                                {
                                                                    throw new InputFileException(item.LineNumber, string.Format(L("Data.Capture.InputFile.Val.MissingRequiredData"), col.Name));
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Takes the first OptionsMappings entry whose
                                                                // InputValues include the exact, case-sensitive text
                                                                // and whose Value is one of the column's allowed
                                                                // options; if none qualifies, the line gets an
                                                                // EquivNotFound error.
                                                                var rco = RepositoryColumnsOptions.FirstOrDefault(x => x.ColumnName == col.ColumnName);
                                                                string equiv = null;
                                                                foreach (var om in columnMapping.OptionsMappings)
                                                                {
                                                                    if (om.InputValues.Any(x => x == chunck) && rco.Options.Any(x => x.Value == om.Value))
                                                                    {
                                                                        equiv = om.Value;
                                                                        break;
                                                                    }
                                                                }
                                                                if (string.IsNullOrWhiteSpace(equiv))
                                                                {
                                                                    throw new InputFileException(item.LineNumber, string.Format(L("Data.Capture.InputFile.Val.EquivNotFound"), chunck, col.Name));
                                                                }
                                                                chunck = equiv;
                                                            }
                                                        }
                                                        else if (string.IsNullOrWhiteSpace(chunck) && columnMapping.DefaultValue.IsPresent())
                                                        {
                                                            chunck = columnMapping.DefaultValue;
                                                        }
                                                        // Enforces key and mandatory columns on every
                                                        // non-constant path, which is where non-option
                                                        // columns without a default are caught; blank values
                                                        // of optional columns reach CaptureColumnData
                                                        // unchanged.
                                                        if (string.IsNullOrWhiteSpace(chunck))
                                                        {
                                                            if (col.KeyPosition > 0 || (col.Validation?.Mandatory ?? false))
                                                            {
                                                                throw new InputFileException(item.LineNumber, string.Format(L("Data.Capture.InputFile.Val.MissingRequiredData"), col.Name));
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        chunck = columnMapping.ConstantValue;
                                                    }
                                                    // CaptureColumnData converts the text for the
                                                    // column; an InputFileException it throws is
                                                    // recorded like the checks above.
                                                    dataModel[col.ColumnName] = CaptureColumnData(col, columnMapping, item.LineNumber, chunck);
                                                }
                                                catch (InputFileException ife)
                                                {
                                                    doOk = false;
                                                    inputFileExceptions.Add(ife);
                                                }
                                            }
                                            if (doOk)
                                            {
                                                try
                                                {
                                                    // Upserts of 10 ms or more are logged as performance
                                                    // warnings.
                                                    var sw = Stopwatch.StartNew();
                                                    dataServicesThreadLocal.Value.Upsert(TenantId, UserId, dataModel,
                                                                                         ExecutionId, Data);
                                                    sw.Stop();
                                                    if (sw.ElapsedMilliseconds > 9)
                                                    {
                                                        Logger.Warn($"[PERF] {dataServicesThreadLocal.Value.GetType().Name}.Upsert took: {sw.ElapsedMilliseconds} ms");
                                                    }
                                                    // The shared total is incremented atomically, and
                                                    // every 1000th upsert logs progress.
                                                    var import = Interlocked.Increment(ref total);
                                                    if (import % 1000 == 0)
                                                    {
                                                        Logger.Info($"TenantId = {TenantId}, UserId = {UserId}, Imported so far = {import}.");
                                                    }
                                                }
                                                catch (ValidationException e)
                                                {
                                                    // A ValidationException from Upsert is recorded as
                                                    // an error of this line without stopping the import.
                                                    inputFileExceptions.Add(new InputFileException(item.LineNumber, e.Message));
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Other failures end the import: a
                                                    // PeltafenComplianceException is rethrown as it is,
                                                    // and any other exception is wrapped with src as its
                                                    // source.
                                                    throw ex as PeltafenComplianceException ??
                                                           new PeltafenComplianceException(ex.Message, src, ex);
                                                }
                                            }
                                            // With MaxInputFileErrors 100, the 101st error cancels
                                            // the batch; lines already running complete, so more
                                            // than 101 errors may be collected.
                                            if (inputFileExceptions.Count > MaxInputFileErrors)
                                            {
                                                maxInputFileErrorCts.Cancel();
                                            }
                                        }
                                    );
                                }
                            }
                            catch (AggregateException aex)
                            {
                                // Parallel.ForEach wraps exceptions from the body in an
                                // AggregateException; only the first inner exception is rethrown,
                                // so callers get the body's own exception type instead of the
                                // wrapper.
                                throw aex.InnerException;
                            }
                            catch (OperationCanceledException)
                            {
                                // Only the error cap cancels the batch token, so reaching here
                                // ends the import with TooManyValidationErrorsException holding
                                // every collected error.
                                if (inputFileExceptions.Count > MaxInputFileErrors)
                                {
                                    throw new TooManyValidationErrorsException(string.Format(L("Data.Capture.InputFile.Val.TooManyErrors"), icFileName), inputFileExceptions.ToList());
                                }
                            }
                            // Stores the last line read, so a later run for the same tenant,
                            // execution and file resumes after this batch.
                            SetLastImportedPosition(TenantId, ExecutionId, fullFileName, lineNumber);
                        }
                    } while (lineContent != null);
                    // Reached after a full read or a caller cancel; only a read that was not
                    // cancelled clears the marker so the next run starts from FromRow.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        RemoveLastImportedPosition(TenantId, ExecutionId, fullFileName);
                    }
                    // total includes only upserted lines, not skipped or rejected ones.
                    Logger.Info($"TenantId = {TenantId}, UserId = {UserId}, Total imported rows = {total}.");
                }
            }
            finally
            {
                // Runs whether the import succeeded or threw, handing each per-thread data service
                // back to the IoC container.
                if (dataServicesThreadLocal?.Values != null)
                {
                    foreach (var tls in dataServicesThreadLocal.Values)
                    {
                        IocManager.Instance.Release(tls);
                    }
                }
            }
            return inputFileExceptions.ToList();
        }
    }
}
