/*
 * Abstract base for segmented info services. It leaves data sets, rule execution and segmented
 * data queries to subclasses and supplies the shared helpers their rule and display code use.
 * Dependencies are public settable properties for the container to fill, and the type is
 * registered as transient, so the per-instance flag cache lasts only as long as one resolved
 * service. Values for rule predicates come from GetValueForRulePredicate, which either parses the
 * predicate's literal Value by data type or resolves a colon-separated ValueExpression.
 * ComputeIsMatch turns a count of matching records into a rule outcome. ConvertToString and the L
 * helpers render values and texts through the localization manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Application.Features;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Localization;
using Abp.Runtime.Session;
using Abp.UI;
using Castle.Core.Logging;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.Data.DynamicForms.Configuration;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.Data.InfoServices
{
    public abstract class SegmentedInfoServiceBase : ISegmentedInfoService, ITransientDependency
    {
        /// <summary>
        /// Holds HasFlag answers keyed by "flagId@tenantId". Entries are never removed, so this
        /// instance does not see later changes to a flag in the database.
        /// </summary>
        private readonly Dictionary<string, bool> _hasFlagCache = new Dictionary<string, bool>();

        public IDbContextProvider<ComplianceDbContext> DbContextProvider { get; set; }

        public IDynamicFormHelpers DynamicFormHelpers { get; set; }

        public IFeatureChecker FeatureChecker { get; set; }

        public ILocalizationManager LocalizationManager { get; set; }

        public ILogger Logger { get; set; }

        /// <summary>
        /// Source used by both L overloads. It defaults to "Data", so L and LData return the same
        /// text unless the value is changed.
        /// </summary>
        public string LocalizationSourceName { get; set; } = "Data";

        public ISegmentService SegmentService { get; set; }

        public ISettingManager SettingManager { get; set; }

        public abstract string ServiceName { get; }

        public IUnitOfWorkManager UnitOfWorkManager { get; set; }

        public abstract Task<RuleResult> ExecuteRuleAsync(int? tenantId, long personId, Rule rule);

        public abstract Task<NameValue[]> GetDataSetColumnBuildStepOptions(int? tenantId, string dataSetName, string dataSetColumnName, int step, string[] selectedValues);

        public abstract Task<NameValue[]> GetDataSetColumnValueOptions(int? tenantId, string dataSetName, string columnName);

        public abstract Task<DataSet[]> GetDataSetsAsync(int? tenantId);

        public abstract IEnumerable<IDataModel> GetRiskAssessmentSegmentedData(int? tenantId, string dataSetName, string entityIdKind, object entityId, DateTime? from, DateTime? to);

        public abstract int GetRiskAssessmentSegmentedDataCount(int? tenantId, string dataSetName, string entityIdKind, object entityId, DateTime? from, DateTime? to);

        protected string L(string name)
        {
            return this.LocalizationManager.GetString(this.LocalizationSourceName, name);
        }

        /// <summary>
        /// Passes the localized text to string.Format, so the resource string must carry {0}-style
        /// placeholders for args.
        /// </summary>
        protected string L(string name, params object[] args)
        {
            return string.Format(this.L(name), args);
        }

        protected string LData(string name)
        {
            return this.LocalizationManager.GetString("Data", name);
        }

        protected string LGlobals(string name)
        {
            return this.LocalizationManager.GetString("Globals", name);
        }

        protected string LPeople(string name)
        {
            return this.LocalizationManager.GetString("People", name);
        }

        /// <summary>
        /// Builds a JSON-column predicate when rulePredicate.ColumnName names a dynamic form
        /// control in config, and returns null otherwise. The comparison value is resolved with the
        /// control's own data type. The JSON path points at the control under "$.controls." inside
        /// the serialized form data column, which defaults to SerializedDynFormData.
        /// </summary>
        protected object BuildPredicateForDynamicFormColumn(DynamicFormConfigDto config, RulePredicate rulePredicate, DatabaseObject databaseObject, Segment segment, int? tenantId, long personId, string dynamicFormDataColumnName = "SerializedDynFormData")
        {
            var control = this.DynamicFormHelpers.FindControl(config, rulePredicate.ColumnName);

            if (control == null)
            {
                // It's not a dynamic form control.
                return null;
            }

            // The async helper only wraps a synchronous result in Task.FromResult, so blocking on
            // it here finishes at once.
            var value = this.GetValueForRulePredicateAsync(tenantId, personId, segment, control.DataType(), rulePredicate).GetAwaiter().GetResult();

            // Columns whose name ends in ".RiskLevel" get the options-based predicate, which
            // receives the control's Options list. Every other control compares the raw JSON value
            // under the control's name.
            if (rulePredicate.ColumnName.EndsWith(".RiskLevel"))
            {
                return new DynFormOptionsJsonValuePredicate(rulePredicate.Relation, new DynFormOptionsJsonValueColumn(rulePredicate.ColumnName, dynamicFormDataColumnName, "$.controls." + control.Name, control.Options, databaseObject, control.DataType(), false, true), rulePredicate.Comparison.ToComparisonOperator(), value, control.Name, false);
            }
            else
            {
                return new DynFormJsonValuePredicate(rulePredicate.Relation, new DynFormJsonValueColumn(control.Name, dynamicFormDataColumnName, "$.controls." + control.Name, databaseObject, control.DataType(), false), rulePredicate.Comparison.ToComparisonOperator(), value, control.Name, true, false);
            }
        }

        /// <summary>
        /// Turns the number of records a rule matched into its outcome. Any needs at least one
        /// record and None needs zero. Any other CountMatching kind compares count with
        /// CountMatchingValue using CountMatchingComparison; for example, GreaterThanOrEqualTo with
        /// value 3 matches a count of 3 or more. An operator not listed falls through to the last
        /// branch, which matches when count differs from the value.
        /// </summary>
        protected static bool ComputeIsMatch(Rule rule, int count)
        {
            if (rule == null)
            {
                throw new ArgumentNullException(nameof(rule));
            }

            if (rule.CountMatching == CountMatchKind.Any)
            {
                return count > 0;
            }
            else if (rule.CountMatching == CountMatchKind.None)
            {
                return count == 0;
            }
            else
            {
                if (rule.CountMatchingComparison == RuleComparisonOperator.EqualTo)
                {
                    return count == rule.CountMatchingValue;
                }
                else if (rule.CountMatchingComparison == RuleComparisonOperator.GreaterThan)
                {
                    return count > rule.CountMatchingValue;
                }
                else if (rule.CountMatchingComparison == RuleComparisonOperator.GreaterThanOrEqualTo)
                {
                    return count >= rule.CountMatchingValue;
                }
                else if (rule.CountMatchingComparison == RuleComparisonOperator.LessThan)
                {
                    return count < rule.CountMatchingValue;
                }
                else if (rule.CountMatchingComparison == RuleComparisonOperator.LessThanOrEqualTo)
                {
                    return count <= rule.CountMatchingValue;
                }
                else
                {
                    return count != rule.CountMatchingValue;
                }
            }
        }

        /// <summary>
        /// Parses a predicate's literal text into the CLR type for dataType and returns it boxed.
        /// Null or whitespace input, Custom, and any type without a branch give null. On failure,
        /// numeric types give a zero of their own type ("abc" for Integer gives 0), while a Date
        /// that cannot be parsed gives null.
        /// </summary>
        protected static object ConvertToDataType(DataType dataType, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (dataType == DataType.Counter)
                {
                    // Counter, Integer, SmallInt and TinyInt parse with the current culture.
                    // Counter gives a long, so later comparisons see Int64 rather than Int32.
                    if (long.TryParse(value, out long v))
                    {
                        return v;
                    }
                    else
                    {
                        return 0L;
                    }
                }
                else if (dataType == DataType.Custom)
                {
                    return null;
                }
                else if (dataType == DataType.Bool)
                {
                    // Only "1", or T, V or TRUE in any letter case, count as true. Any other
                    // non-empty text, including "0", gives false.
                    return "1".Equals(value) || "T".Equals(value, StringComparison.OrdinalIgnoreCase) || "V".Equals(value, StringComparison.OrdinalIgnoreCase) || "TRUE".Equals(value, StringComparison.OrdinalIgnoreCase);
                }
                else if (dataType == DataType.Date)
                {
                    var dtfi = new System.Globalization.DateTimeFormatInfo();

                    // Requires exactly the "yyyy-MM-dd" shape with no time part. The new
                    // DateTimeFormatInfo keeps the parse independent of the current culture.
                    if (DateTime.TryParseExact(value, "yyyy-MM-dd", dtfi, System.Globalization.DateTimeStyles.None, out var date))
                    {
                        return date;
                    }
                    else
                    {
                        return null;
                    }
                }
                else if (dataType == DataType.Decimal)
                {
                    // '.' is the decimal mark whatever the culture, so "1234.5" parses to 1234.5
                    // and text that cannot be parsed gives 0.
                    var nfi = new System.Globalization.NumberFormatInfo()
                    {
                        NumberDecimalSeparator = ".",
                        NumberGroupSeparator = ""
                    };

                    if (decimal.TryParse(value, System.Globalization.NumberStyles.Number, nfi, out decimal v))
                    {
                        return v;
                    }
                    else
                    {
                        return decimal.Zero;
                    }
                }
                else if (dataType == DataType.Double)
                {
                    var nfi = new System.Globalization.NumberFormatInfo()
                    {
                        NumberDecimalSeparator = ".",
                        NumberGroupSeparator = ""
                    };

                    if (double.TryParse(value, System.Globalization.NumberStyles.Number, nfi, out double v))
                    {
                        return v;
                    }
                    else
                    {
                        return 0.0;
                    }
                }
                else if (dataType == DataType.Integer)
                {
                    if (int.TryParse(value, out int v))
                    {
                        return v;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else if (dataType == DataType.Interval || dataType == DataType.Json || dataType == DataType.String || dataType == DataType.Text)
                {
                    // Text-like types return the original string unchanged.
                    return value;
                }
                else if (dataType == DataType.SmallInt)
                {
                    if (short.TryParse(value, out short v))
                    {
                        return v;
                    }
                    else
                    {
                        return (short)0;
                    }
                }
                else if (dataType == DataType.TinyInt)
                {
                    if (byte.TryParse(value, out byte v))
                    {
                        return v;
                    }
                    else
                    {
                        return (byte)0;
                    }
                }

                return null;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Formats a value for display with texts and patterns from the Globals source. Null gives
        /// an empty string, booleans become the Lbl.Yes or Lbl.No label, and dates use the
        /// Fmt.DateTime pattern. Decimals are converted to double and shown with two decimals and
        /// group marks, so 1234.5 with ',' as decimal mark and '.' as group mark reads "1.234,50".
        /// Integers use the same marks with no decimals, and anything else goes through
        /// Convert.ToString.
        /// </summary>
        protected string ConvertToString(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            else if (value.IsBoolean())
            {
                return Convert.ToBoolean(value) ? this.LGlobals("Lbl.Yes") : this.LGlobals("Lbl.No");
            }
            else if (value.IsDateTime())
            {
                return Convert.ToDateTime(value).ToString(this.LGlobals("Fmt.DateTime"));
            }
            else if (value.IsDecimal())
            {
                var nfi = new System.Globalization.NumberFormatInfo()
                {
                    NumberDecimalSeparator = this.LGlobals("Fmt.NumberDecimalSeparator"),
                    NumberGroupSeparator = this.LGlobals("Fmt.NumberGroupSeparator"),
                    NumberDecimalDigits = 2
                };

                return Convert.ToDouble(value).ToString("N", nfi);
            }
            else if (value.IsInteger())
            {
                var nfi = new System.Globalization.NumberFormatInfo()
                {
                    NumberDecimalSeparator = this.LGlobals("Fmt.NumberDecimalSeparator"),
                    NumberGroupSeparator = this.LGlobals("Fmt.NumberGroupSeparator"),
                    NumberDecimalDigits = 0
                };

                return Convert.ToInt64(value).ToString("N", nfi);
            }
            else
            {
                return Convert.ToString(value);
            }
        }

        /// <summary>
        /// Returns true when any predicate of the rule names a data set column whose
        /// InformationKind equals the given kind. Names are matched with exact, case-sensitive
        /// string equality. Returns false when no column has that kind or no predicate uses one.
        /// </summary>
        protected static bool DoesRuleHasColumnOfInformationKind(DataSet dataSet, string informationKind, Rule rule)
        {
            if (dataSet == null)
            {
                throw new ArgumentNullException(nameof(dataSet));
            }

            if (string.IsNullOrWhiteSpace(informationKind))
            {
                throw new ArgumentException("'informationKind' cannot be null or whitespace.", nameof(informationKind));
            }

            if (rule == null)
            {
                throw new ArgumentNullException(nameof(rule));
            }

            var cols = dataSet.Columns.Where(x => x.InformationKind == informationKind);

            foreach (var col in cols)
            {
                if (rule.Predicates.Any(x => x.ColumnName == col.ColumnName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves a relative date expression against today's date from Abp.Timing.Clock. The
        /// expression picks a period and either its first instant (Start...) or its last second
        /// (End...): D is a day, M a month, B two months, T three months, C four months, S six
        /// months and A a year. The B, T, C and S blocks are counted from January. offsetExpression
        /// counts whole periods back from the current one: a missing or non-numeric offset leaves
        /// 0, the current period, and a negative offset moves forward. An unknown expression throws
        /// InvalidOperationException.
        /// </summary>
        private static DateTime GetDateFromDateExpression(string dateExpression, string offsetExpression)
        {
            int.TryParse(offsetExpression, out int offsetValue);

            var now = Abp.Timing.Clock.Now;
            var date = now.Date;

            if ("StartD" == dateExpression)
            {
                return date.AddDays(offsetValue * -1);
            }
            else if ("EndD" == dateExpression)
            {
                // An End value is the start of the next period minus one second, so EndD with
                // offset 1 gives yesterday at 23:59:59.
                date = date.AddDays(offsetValue * -1);
                date = date.AddDays(1);

                return date.AddSeconds(-1);
            }
            else if ("StartM" == dateExpression)
            {
                date = date.AddMonths(offsetValue * -1);

                return new DateTime(date.Year, date.Month, 1);
            }
            else if ("EndM" == dateExpression)
            {
                date = date.AddMonths(offsetValue * -1);

                date = new DateTime(date.Year, date.Month, 1);

                date = date.AddMonths(1);

                return date.AddSeconds(-1);
            }
            else if ("StartB" == dateExpression)
            {
                // Two-month blocks start in January, March, May, July, September and November. In
                // August the block starts on July 1, and StartB with offset 1 moves back two
                // months to May 1.
                date = date.Month < 3 ? new DateTime(date.Year, 1, 1) :
                    date.Month < 5 ? new DateTime(date.Year, 3, 1) :
                    date.Month < 7 ? new DateTime(date.Year, 5, 1) :
                    date.Month < 9 ? new DateTime(date.Year, 7, 1) :
                    date.Month < 11 ? new DateTime(date.Year, 9, 1) :
                    new DateTime(date.Year, 11, 1);

                return date.AddMonths(offsetValue * 2 * -1);
            }
            else if ("EndB" == dateExpression)
            {
                date = date.Month < 3 ? new DateTime(date.Year, 1, 1) :
                    date.Month < 5 ? new DateTime(date.Year, 3, 1) :
                    date.Month < 7 ? new DateTime(date.Year, 5, 1) :
                    date.Month < 9 ? new DateTime(date.Year, 7, 1) :
                    date.Month < 11 ? new DateTime(date.Year, 9, 1) :
                    new DateTime(date.Year, 11, 1);

                date = date.AddMonths(offsetValue * 2 * -1);
                date = date.AddMonths(2);

                return date.AddSeconds(-1);
            }
            else if ("StartT" == dateExpression)
            {
                date = date.Month < 4 ? new DateTime(date.Year, 1, 1) :
                    date.Month < 7 ? new DateTime(date.Year, 4, 1) :
                    date.Month < 10 ? new DateTime(date.Year, 7, 1) :
                    new DateTime(date.Year, 10, 1);

                return date.AddMonths(offsetValue * 3 * -1);
            }
            else if ("EndT" == dateExpression)
            {
                // With offset 0 in August, the quarter starts on July 1; adding three months gives
                // October 1, and subtracting one second gives September 30 at 23:59:59.
                date = date.Month < 4 ? new DateTime(date.Year, 1, 1) :
                    date.Month < 7 ? new DateTime(date.Year, 4, 1) :
                    date.Month < 10 ? new DateTime(date.Year, 7, 1) :
                    new DateTime(date.Year, 10, 1);

                date = date.AddMonths(offsetValue * 3 * -1);
                date = date.AddMonths(3);

                return date.AddSeconds(-1);
            }
            else if ("StartC" == dateExpression)
            {
                // Four-month blocks start in January, May and September.
                date = date.Month < 5 ? new DateTime(date.Year, 1, 1) :
                    date.Month < 9 ? new DateTime(date.Year, 5, 1) :
                    new DateTime(date.Year, 9, 1);

                return date.AddMonths(offsetValue * 4 * -1);
            }
            else if ("EndC" == dateExpression)
            {
                date = date.Month < 5 ? new DateTime(date.Year, 1, 1) :
                    date.Month < 9 ? new DateTime(date.Year, 5, 1) :
                    new DateTime(date.Year, 9, 1);

                date = date.AddMonths(offsetValue * 4 * -1);
                date = date.AddMonths(4);

                return date.AddSeconds(-1);
            }
            else if ("StartS" == dateExpression)
            {
                date = date.Month < 7 ? new DateTime(date.Year, 1, 1) :
                    new DateTime(date.Year, 7, 1);

                return date.AddMonths(offsetValue * 6 * -1);
            }
            else if ("EndS" == dateExpression)
            {
                date = date.Month < 7 ? new DateTime(date.Year, 1, 1) :
                    new DateTime(date.Year, 7, 1);

                date = date.AddMonths(offsetValue * 6 * -1);
                date = date.AddMonths(6);

                return date.AddSeconds(-1);
            }
            else if ("StartA" == dateExpression)
            {
                date = date.AddYears(offsetValue * -1);

                return new DateTime(date.Year, 1, 1);
            }
            else if ("EndA" == dateExpression)
            {
                date = date.AddYears(offsetValue * -1);

                // Built directly as December 31 at 23:59:59 of the shifted year, which equals the
                // start of the next year minus one second.
                return new DateTime(date.Year, 12, 31, 23, 59, 59);
            }

            throw new InvalidOperationException(string.Concat("Invalid date expression: '", dateExpression, "'."));
        }

        /// <summary>
        /// Reads the first customer with this person id without change tracking and returns its
        /// PerfilDocumental, with null treated as 0. No customer, or a customer of another tenant,
        /// also gives 0. The tenant is checked after the row is read, not inside the query.
        /// </summary>
        protected decimal GetPerfilDocumentalOfCustomer(int? tenantId, long personId)
        {
            var customer = this.DbContextProvider.GetDbContext().Customers
                .AsNoTracking()
                .FirstOrDefault(x => x.PersonId == personId);

            if (customer != null && customer.TenantId == tenantId)
            {
                return customer.PerfilDocumental.GetValueOrDefault();
            }
            else
            {
                return 0.0m;
            }
        }

        /// <summary>
        /// Finishes synchronously: the database read runs on the calling thread before the task is
        /// returned.
        /// </summary>
        protected Task<decimal> GetPerfilDocumentalOfCustomerAsync(int? tenantId, long personId)
        {
            return Task.FromResult(this.GetPerfilDocumentalOfCustomer(tenantId, personId));
        }

        /// <summary>
        /// Same lookup and tenant rule as GetPerfilDocumentalOfCustomer, but returns
        /// PerfilTransaccional.
        /// </summary>
        protected decimal GetPerfilTransaccionalOfCustomer(int? tenantId, long personId)
        {
            var customer = this.DbContextProvider.GetDbContext().Customers
                .AsNoTracking()
                .FirstOrDefault(x => x.PersonId == personId);

            if (customer != null && customer.TenantId == tenantId)
            {
                return customer.PerfilTransaccional.GetValueOrDefault();
            }
            else
            {
                return 0.0m;
            }
        }

        protected Task<decimal> GetPerfilTransaccionalOfCustomerAsync(int? tenantId, long personId)
        {
            return Task.FromResult(this.GetPerfilTransaccionalOfCustomer(tenantId, personId));
        }

        /// <summary>
        /// Resolves the value a rule predicate compares against. Without a ValueExpression,
        /// ConvertToDataType parses the literal Value for dataType. Otherwise the expression is
        /// split on ':' and its first part picks the kind. Every kind except RuntimePersonId checks
        /// its part count, and a wrong count or an unknown kind throws InvalidOperationException.
        /// Only DataSetColumn uses segment, and only the literal path uses dataType.
        /// </summary>
        protected object GetValueForRulePredicate(int? tenantId, long personId, Segment segment, Data.DataType dataType, RulePredicate rulePredicate)
        {
            if (rulePredicate == null)
            {
                throw new ArgumentNullException(nameof(rulePredicate));
            }

            if (rulePredicate.ValueExpression.IsPresent())
            {
                string[] exprs = rulePredicate.ValueExpression.Split(':');
                string exprKind = exprs[0];

                if (exprKind == "DataSetColumn")
                {
                    if (exprs.Length != 3)
                    {
                        throw new InvalidOperationException($"Invalid value expression: '{rulePredicate.ValueExpression}' for column: '{rulePredicate.ColumnName}'.");
                    }

                    string expr = exprs[1];

                    // Returns the matching statement column object itself, not a value read from
                    // it, or null when no column has that name.
                    return segment.Statement.Columns.FirstOrDefault(x => x.Name == expr);
                }
                else if (exprKind == "DateExpression")
                {
                    if (exprs.Length != 3)
                    {
                        throw new InvalidOperationException($"Invalid value expression: '{rulePredicate.ValueExpression}' for column: '{rulePredicate.ColumnName}'.");
                    }

                    string expr = exprs[1];
                    string offset = exprs[2];

                    // For example, "DateExpression:StartM:1" gives midnight on the first day of
                    // the previous month.
                    return GetDateFromDateExpression(expr, offset);
                }
                else if (exprKind == "PerfilDocumentalOfCustomerWithMultiplier")
                {
                    if (exprs.Length != 2)
                    {
                        throw new InvalidOperationException($"Invalid value expression: '{rulePredicate.ValueExpression}' for column: '{rulePredicate.ColumnName}'.");
                    }

                    var nfi = new System.Globalization.NumberFormatInfo() { NumberDecimalSeparator = "." };

                    // Parsed with '.' as decimal mark. A multiplier that cannot be parsed, or that
                    // is 0, becomes 1, so ":1.5" gives 1.5 times the profile and ":0" gives the
                    // profile unchanged.
                    decimal.TryParse(exprs[1], System.Globalization.NumberStyles.Number, nfi, out decimal multiplier);

                    if (multiplier == decimal.Zero)
                    {
                        multiplier = decimal.One;
                    }

                    return this.GetPerfilDocumentalOfCustomer(tenantId, personId) * multiplier;
                }
                else if (exprKind == "PerfilTransaccionalOfCustomerWithMultiplier")
                {
                    if (exprs.Length != 2)
                    {
                        throw new InvalidOperationException($"Invalid value expression: '{rulePredicate.ValueExpression}' for column: '{rulePredicate.ColumnName}'.");
                    }

                    var nfi = new System.Globalization.NumberFormatInfo() { NumberDecimalSeparator = "." };

                    decimal.TryParse(exprs[1], System.Globalization.NumberStyles.Number, nfi, out decimal multiplier);

                    if (multiplier == decimal.Zero)
                    {
                        multiplier = decimal.One;
                    }

                    return this.GetPerfilTransaccionalOfCustomer(tenantId, personId) * multiplier;
                }
                else if (exprKind == "RuntimePersonId")
                {
                    // Returns the person id the rule is evaluated for, boxed as long.
                    return personId;
                }
                else if (exprKind == "ValueProvider")
                {
                    if (exprs.Length != 3)
                    {
                        throw new InvalidOperationException($"Invalid value expression: '{rulePredicate.ValueExpression}' for column: '{rulePredicate.ColumnName}'.");
                    }

                    var providerName = exprs[1];
                    var valueName = exprs[2];

                    return GetValueFromValueProvider(tenantId, providerName, valueName);
                }
                else
                {
                    throw new InvalidOperationException($"Invalid value expression: '{rulePredicate.ValueExpression}' for column: '{rulePredicate.ColumnName}', expression kind: '{exprKind}' not supported.");
                }
            }
            else
            {
                return ConvertToDataType(dataType, rulePredicate.Value);
            }
        }

        protected Task<object> GetValueForRulePredicateAsync(int? tenantId, long personId, Segment segment, Data.DataType dataType, RulePredicate rulePredicate)
        {
            return Task.FromResult(this.GetValueForRulePredicate(tenantId, personId, segment, dataType, rulePredicate));
        }

        /// <summary>
        /// Resolves every registered IValueProvider from the static IocManager and uses the first
        /// whose ProviderName matches exactly. It blocks until that provider's GetValueAsync
        /// completes. The finally block releases every resolved provider in reverse order, whether
        /// a provider matched, none matched and InvalidOperationException was thrown, or the call
        /// itself threw.
        /// </summary>
        protected static object GetValueFromValueProvider(int? tenantId, string providerName, string valueName)
        {
            if (string.IsNullOrWhiteSpace(providerName))
            {
                throw new ArgumentException("Argument providerName is null or empty.");
            }

            if (string.IsNullOrWhiteSpace(valueName))
            {
                throw new ArgumentException("Argument valueName is null or empty.");
            }

            var providers = IocManager.Instance.ResolveAll<IValueProvider>();

            try
            {
                var provider = providers.FirstOrDefault(x => x.ProviderName == providerName);

                if (provider == null)
                {
                    throw new InvalidOperationException("Unable to find an IValueProvider named: " + providerName + ".");
                }

                var task = provider.GetValueAsync(tenantId, valueName);

                return task.GetAwaiter().GetResult();
            }
            finally
            {
                for (int i = providers.Length - 1; i >= 0; i--)
                {
                    IocManager.Instance.Release(providers[i]);
                }
            }
        }

        /// <summary>
        /// Checks whether the Flags table has an Id of the form "flagId@tenantId"; a null tenant
        /// gives "flagId@". The true or false answer is cached in _hasFlagCache, so each key hits
        /// the database at most once per instance. When flagId.IsPresent() is false, it returns
        /// false without a query or a cache entry.
        /// </summary>
        protected bool HasFlag(int? tenantId, string flagId)
        {
            if (flagId.IsPresent())
            {
                var key = $"{flagId}@{tenantId}";

                if (!this._hasFlagCache.ContainsKey(key))
                {
                    var dbContext = this.DbContextProvider.GetDbContext();

                    this._hasFlagCache[key] = dbContext.Flags.AsNoTracking().Any(x => x.Id == key);
                }

                return this._hasFlagCache[key];
            }
            else
            {
                return false;
            }
        }
    }
}
