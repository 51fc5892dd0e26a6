/*
 * Supplies the option lists for a multi-step picker on the accumulator columns of the Cva, Psp and
 * Sgr operation data sets. The caller passes the column, the current step and the values chosen so
 * far, and gets back name/value pairs for that step. Step 0 lists the tenant's accumulator
 * configurations for the column's business. Step 1 lists the periods that the chosen configuration
 * enables, and steps 2 and 4 hand off to shared helpers. The Id strings that step 0 produces are
 * what step 1 expects back in selectedValues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp;
using Microsoft.EntityFrameworkCore;
using Abp.Localization;

namespace Peltafen.Compliance.SosModule
{
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        /// <summary>
        /// dataSetColumn must not be null, because its ColumnName is read at once; a null
        /// ColumnName simply matches no branch. The three branches differ only in the business used
        /// to filter step 0.
        /// </summary>
        public async Task<NameValue[]> GetCvaPspSgrAccumulatorStepsAsync(int? tenantId, Data.InfoServices.DataSetColumn dataSetColumn, int step, string[] selectedValues)
        {
            {
                // The column name must match in full, with ordinal and case-sensitive comparison;
                // a name that differs only in case falls through to the empty result.
                if ("Sos.Cva.Operacion.Acumulator".Equals(dataSetColumn.ColumnName))
                {
                    // Step 3 and any step above 4 have no branch, so they drop to the empty array
                    // at the end.
                    if (step == 0)
                    {
                        // Lists only the tenant's non-deleted Cva configurations, sorted by Name,
                        // each as (Name, Id rendered as a string); AsNoTracking keeps these
                        // read-only rows out of the change tracker.
                        return await _sosAcumulatorConfigurationRepository
                                .GetAll()
                                .AsNoTracking()
                                .Where(x => x.TenantId == tenantId && !x.IsDeleted && x.Business == SosBusinesses.Cva)
                                .OrderBy(x => x.Name)
                                .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                                .ToArrayAsync();
                    }
                    else if (step == 1)
                    {
                        // Exactly one selection is accepted, and it must parse as a long, such as
                        // "42" from step 0. Null, an empty array, two values or text like "abc"
                        // skip the lookup and return an empty array.
                        if (selectedValues != null && selectedValues.Length == 1 && long.TryParse(selectedValues[0], out var acumid))
                        {
                            // The lookup filters on id, tenant and deletion only, so the business
                            // is not part of this query.
                            var acumulator = await _sosAcumulatorConfigurationRepository.GetAll()
                                    .AsNoTracking()
                                    .FirstOrDefaultAsync(x => x.Id == acumid && x.TenantId == tenantId && !x.IsDeleted);

                            // An id that is unknown, deleted or owned by another tenant leaves
                            // acumulator null and falls through to the empty result.
                            if (acumulator != null)
                            {
                                // At most seven entries can be added, one for each period flag.
                                var lst = new List<NameValue>(8);

                                // Each enabled flag adds its localized caption with a one-letter
                                // code, in the order the flags are checked. For example, with only
                                // Mensual and Anual set, the result is [(Mensual caption, "M"),
                                // (Anual caption, "A")].
                                if (acumulator.Diario) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Diario.Caption"), "D"));
                                if (acumulator.Mensual) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Mensual.Caption"), "M"));
                                if (acumulator.Bimestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Bimestral.Caption"), "B"));
                                if (acumulator.Trimestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Trimestral.Caption"), "T"));
                                if (acumulator.Cuatrimestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Cuatrimestral.Caption"), "C"));
                                if (acumulator.Semestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Semestral.Caption"), "S"));
                                if (acumulator.Anual) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Anual.Caption"), "A"));

                                // A configuration with no period flag set returns an empty array
                                // here, the same shape as a failed lookup.
                                return lst.ToArray();
                            }
                        }
                    }
                    else if (step == 2) return GetAcumulatorProperties();
                    else if (step == 4) return GetAcumulatorOffsetTypes();
                }
                else if ("Sos.Psp.Operacion.Acumulator".Equals(dataSetColumn.ColumnName))
                {
                    // Follows the same step layout as the Cva branch above.
                    if (step == 0)
                    {
                        // Lists only the Psp business's configurations, under the same tenant,
                        // deletion and ordering rules.
                        return await _sosAcumulatorConfigurationRepository
                                .GetAll()
                                .AsNoTracking()
                                .Where(x => x.TenantId == tenantId && !x.IsDeleted && x.Business == SosBusinesses.Psp)
                                .OrderBy(x => x.Name)
                                .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                                .ToArrayAsync();
                    }
                    else if (step == 1)
                    {
                        // Takes the same single, long-parsable selection that the Psp step 0 list
                        // produced.
                        if (selectedValues != null && selectedValues.Length == 1 && long.TryParse(selectedValues[0], out var acumid))
                        {
                            // As in the other branches, the business is not checked when the id is
                            // resolved.
                            var acumulator = await _sosAcumulatorConfigurationRepository.GetAll()
                                .AsNoTracking()
                                .FirstOrDefaultAsync(x => x.Id == acumid && x.TenantId == tenantId && !x.IsDeleted);

                            if (acumulator != null)
                            {
                                // The period codes built here match those of the other two
                                // branches, so consumers can treat all three the same way.
                                var lst = new List<NameValue>(8);

                                if (acumulator.Diario) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Diario.Caption"), "D"));
                                if (acumulator.Mensual) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Mensual.Caption"), "M"));
                                if (acumulator.Bimestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Bimestral.Caption"), "B"));
                                if (acumulator.Trimestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Trimestral.Caption"), "T"));
                                if (acumulator.Cuatrimestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Cuatrimestral.Caption"), "C"));
                                if (acumulator.Semestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Semestral.Caption"), "S"));
                                if (acumulator.Anual) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Anual.Caption"), "A"));

                                return lst.ToArray();
                            }
                        }
                    }
                    else if (step == 2) return GetAcumulatorProperties();
                    else if (step == 4) return GetAcumulatorOffsetTypes();
                }
                else if ("Sos.Sgr.Operacion.Acumulator".Equals(dataSetColumn.ColumnName))
                {
                    // Follows the same step layout, with the configurations restricted to the Sgr
                    // business.
                    if (step == 0)
                    {
                        // Lists only the Sgr business's configurations, sorted by Name.
                        return await _sosAcumulatorConfigurationRepository
                                .GetAll()
                                .AsNoTracking()
                                .Where(x => x.TenantId == tenantId && !x.IsDeleted && x.Business == SosBusinesses.Sgr)
                                .OrderBy(x => x.Name)
                                .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                                .ToArrayAsync();
                    }
                    else if (step == 1)
                    {
                        // Anything other than one long-parsable value skips straight to the empty
                        // result.
                        if (selectedValues != null && selectedValues.Length == 1 && long.TryParse(selectedValues[0], out var acumid))
                        {
                            var acumulator = await _sosAcumulatorConfigurationRepository.GetAll()
                                .AsNoTracking()
                                .FirstOrDefaultAsync(x => x.Id == acumid && x.TenantId == tenantId && !x.IsDeleted);

                            if (acumulator != null)
                            {
                                // Fills with the same seven flag checks and codes as the Cva and
                                // Psp branches.
                                var lst = new List<NameValue>(8);

                                if (acumulator.Diario) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Diario.Caption"), "D"));
                                if (acumulator.Mensual) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Mensual.Caption"), "M"));
                                if (acumulator.Bimestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Bimestral.Caption"), "B"));
                                if (acumulator.Trimestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Trimestral.Caption"), "T"));
                                if (acumulator.Cuatrimestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Cuatrimestral.Caption"), "C"));
                                if (acumulator.Semestral) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Semestral.Caption"), "S"));
                                if (acumulator.Anual) lst.Add(new NameValue(L("SosAcumulatorConfiguration.Anual.Caption"), "A"));

                                return lst.ToArray();
                            }
                        }
                    }
                    else if (step == 2) return GetAcumulatorProperties();
                    else if (step == 4) return GetAcumulatorOffsetTypes();
                }
            }

            // Reached for unmatched columns, unhandled steps and step 1 inputs that do not
            // resolve, so callers always get an array, never null.
            return Array.Empty<NameValue>();
        }
    }
}
