/*
 * Turns a JSON object into a BatchControlExportConfiguration, copying each recognized top-level
 * flag, the file type and the separator, and building one OutputColumn per element of the Columns
 * array. Text values go through ConvertToString, so blank or "null" strings become null. Column
 * names get a report prefix and a localized header from a localization manager that is resolved
 * from the global container for each call and released afterwards. Only deserialization is
 * supported.
 */
using System;
using System.Linq;
using Abp.Dependency;
using Abp.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peltafen.Compliance.Data.Export;

namespace Peltafen.Compliance.LdiModule.Batch
{
    /// <summary>
    /// Read-only converter: missing properties keep the defaults of a new
    /// BatchControlExportConfiguration, and writing throws.
    /// </summary>
    internal class BatchExportConfigurationConverter : JsonConverter<BatchControlExportConfiguration>
    {
        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// Because this returns false, Newtonsoft.Json writes the object with its default
        /// serialization and does not call WriteJson, which throws only if called directly.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override BatchControlExportConfiguration ReadJson(JsonReader reader, Type objectType, BatchControlExportConfiguration existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // The converter is not built by the container, so it resolves the localization manager
            // itself and releases it in finally.
            var localizationManager = IocManager.Instance.Resolve<ILocalizationManager>();

            var result = new BatchControlExportConfiguration();

            try
            {
                // JObject.Load reads the whole object from the reader and throws if the current
                // token does not start an object; the finally block still releases the manager.
                var item = JObject.Load(reader);

                JToken value;
                // TryGetValue with a plain name matches property names exactly, so a differently
                // cased key such as "evaluationOnly" is skipped and the default stays.
                if (item.TryGetValue("EvaluationOnly", out value))
                {
                    result.EvaluationOnly = value.ToObject<bool>();
                }

                if (item.TryGetValue("EvaluationsWithMatchesOnly", out value))
                {
                    result.EvaluationsWithMatchesOnly = value.ToObject<bool>();
                }

                if (item.TryGetValue("ExportAllPeople", out value))
                {
                    result.ExportAllPeople = value.ToObject<bool>();
                }

                if (item.TryGetValue("FileType", out value))
                {
                    // With the default serializer, ToObject accepts either the enum's numeric
                    // value or its member name as a string.
                    result.FileType = value.ToObject<ExportFileType>();
                }

                if (item.TryGetValue("ExcludeColumnHeaders", out value))
                {
                    result.ExcludeColumnHeaders = value.ToObject<bool>();
                }

                if (item.TryGetValue("Separator", out value))
                {
                    result.Separator = ConvertToString(value);
                }

                JToken columns;
                if (item.TryGetValue("Columns", out columns))
                {
                    // Each element is turned into a JObject below, so the entries are expected to
                    // be JSON objects.
                    foreach (var column in columns.AsEnumerable())
                    {
                        // Declared per column, so a column without ColumnName or OutputFormat
                        // leaves them empty.
                        string columnName = string.Empty;
                        string columnHeader = string.Empty;
                        string outputFormat = string.Empty;
                        var columnItem = column.ToObject<JObject>();

                        if (columnItem.TryGetValue("ColumnName", out value))
                        {
                            // ConvertToString can return null here, which is why the prefix and
                            // header steps check for null; a ColumnName of "" or "null" ends up as
                            // a column with no name and no header.
                            columnName = ConvertToString(value);

                            // Names are put under the "BatchControlReport" prefix unless their
                            // first segment already is it, e.g. "Name" becomes
                            // "BatchControlReport.Name".
                            if (columnName != null && columnName.Split(".")[0] != "BatchControlReport")
                            {
                                columnName = "BatchControlReport." + columnName;
                            }

                            // The header is the localized text of the prefixed name from the "Ldi"
                            // source.
                            columnHeader = columnName == null ? null : localizationManager.GetSource("Ldi").GetString(columnName);
                        }

                        JToken outputFormatToken;
                        if (columnItem.TryGetValue("OutputFormat", out outputFormatToken))
                        {
                            outputFormat = ConvertToString(outputFormatToken);
                        }

                        // For example, {"ColumnName":"Name","OutputFormat":" "} gives ColumnName
                        // "BatchControlReport.Name", its localized header, and OutputFormat null,
                        // because empty strings are stored as null.
                        result.Columns.Add(new OutputColumn()
                        {
                            ColumnName = String.IsNullOrEmpty(columnName) ? null : columnName,
                            ColumnHeader = String.IsNullOrEmpty(columnHeader) ? null : columnHeader,
                            OutputFormat = String.IsNullOrEmpty(outputFormat) ? null : outputFormat
                        });
                    }
                }
            }
            finally
            {
                IocManager.Instance.Release(localizationManager);
            }

            return result;
        }

        /// <summary>
        /// Blank or whitespace text, or the literal "null" in any case, gives null.
        /// </summary>
        protected static string ConvertToString(JToken token)
        {
            // A JSON null yields a null string, which the whitespace check below returns as null;
            // a number yields its text.
            var str = token.ToObject<string>();

            if (String.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            if ("NULL".Equals(str, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return str;
        }

        public override void WriteJson(JsonWriter writer, BatchControlExportConfiguration value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
