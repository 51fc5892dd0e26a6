/*
 * Maps the time elapsed since a configured comparison date, in whole years, onto a risk level
 * taken from the first matching range item, and returns that level together with a localized text
 * showing the computed years and the date. ComputeIgr reads the date from the parameter that
 * GetParameters declares under the same constant name. When the parameter is missing or not a
 * DateTime, or no range contains the value, it returns level 0 with no text. The two option
 * methods return empty arrays.
 */
using Abp;
using Abp.Localization;
using System;
using System.Linq;
using System.Globalization;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Data;
using Abp.Timing;

namespace Peltafen.Compliance.RiskMatrix.Functions
{
    public class AgeRiskMatrixConceptFunction : ComplianceDomainServiceBase, IRiskMatrixConceptFunction
    {
        /// <summary>
        /// Shared key between the descriptor in GetParameters and the lookup in ComputeIgr; both
        /// must use the same name or the value is never found.
        /// </summary>
        private const string ComparisonDateParam = "ComparisonDate";

        public AgeRiskMatrixConceptFunction()
        {
            LocalizationSourceName = "RiskMatrix";
        }

        public string FunctionName => "AgeRiskMatrixConceptFunction";

        public string DisplayName => L("AgeRiskMatrixConceptFunction.DisplayName");

        public string Description => L("AgeRiskMatrixConceptFunction.Description");

        public IgrMapMode IgrMapMode => IgrMapMode.Future;

        public ComputationResult ComputeIgr(ComplianceDbContext cntx, int tenantId, long personId, DateTime? fromPeriod, DateTime? toPeriod, FunctionParameterCollection parameters, RangeConceptItemCollection rangeItems, FunctionConceptIgrMapOptionCollection igrMapOptions)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            if (rangeItems == null)
            {
                throw new ArgumentNullException(nameof(rangeItems));
            }

            var parameter = parameters.FirstOrDefault(x => x.Name == ComparisonDateParam);

            // A missing or null parameter skips the calculation and ends in the level-0 result at
            // the bottom.
            if (parameter != null && parameter.Value != null)
            {
                var comparisonDate = default(DateTime);
                // Values that are not a DateTime also fall through to the level-0 result; no
                // conversion is attempted.
                if (parameter.Value is DateTime)
                {
                    comparisonDate = (DateTime)parameter.Value;

                    var today = Clock.Now.Date;
                    // If the comparison date lies after today, the two are swapped so the tick
                    // difference below is never negative, making a future date count the same as a
                    // past one.
                    if (comparisonDate > today)
                    {
                        var aux = comparisonDate;
                        comparisonDate = today;
                        today = aux;
                    }

                    // Subtracting the comparison ticks from today gives a DateTime counted from
                    // year 1, so Year - 1 is the number of full years elapsed; for example, a span
                    // just short of 25 years lands in year 25 and yields 24.
                    var age = Convert.ToDecimal(today.AddTicks(-comparisonDate.Ticks).Year - 1);
                    // Both bounds are inclusive, and if ranges overlap the first one in collection
                    // order wins.
                    var item = rangeItems.FirstOrDefault(x => age >= x.Minimum && age <= x.Maximum);

                    if (item != null)
                    {
                        // Zero decimal digits with the localized group separator turn a value such
                        // as 1234 into "1,234" when the separator resource is a comma.
                        var numberFormat = new NumberFormatInfo
                        {
                            NumberDecimalDigits = 0,
                            NumberGroupSeparator = LocalizationManager.GetString("Globals", "Fmt.NumberGroupSeparator"),
                            NumberDecimalSeparator = LocalizationManager.GetString("Globals", "Fmt.NumberDecimalSeparator")
                        };

                        return new ComputationResult(item.RiskLevel, L("AgeRiskMatrixConceptFunction.EvaluatedValue", age.ToString("N", numberFormat), comparisonDate));
                    }
                }
            }

            // Level 0 with null text is the shared fallback for every path that produces no match.
            return new ComputationResult(0, (string)null);
        }

        public FunctionIgrMapOptionDescriptor[] GetIgrMapOptions(int? tenantId)
        {
            return Array.Empty<FunctionIgrMapOptionDescriptor>();
        }

        public NameValue[] GetParameterOptions(int? tenantId, ComplianceDbContext cntx, string parameterName, NameValue[] parameters)
        {
            return Array.Empty<NameValue>();
        }

        /// <summary>
        /// Declares the one required date parameter that ComputeIgr reads.
        /// </summary>
        public FunctionParameterDescriptor[] GetParameters(int? tenantId, ComplianceDbContext cntx)
        {
            return new FunctionParameterDescriptor[]
            {
                new FunctionParameterDescriptor
                {
                    DisplayName = L("AgeRiskMatrixConceptFunction.Param.ComparisonDate"),
                    Name = ComparisonDateParam,
                    DataType = DataType.Date,
                    Required = true
                }
            };
        }
    }
}
