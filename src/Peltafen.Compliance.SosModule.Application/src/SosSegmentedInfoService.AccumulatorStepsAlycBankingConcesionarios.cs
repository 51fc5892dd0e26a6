/*
 * Builds the option lists for a multi-step wizard that configures accumulator columns of the SOS
 * segmented data cube, for three business lines (Alyc, Banking, Concesionarios). The column name
 * picks the business line, and the step number picks the list. Step 0 lists the tenant's
 * non-deleted accumulator configurations for that business. Step 1 takes the id chosen in step 0
 * and lists the frequencies enabled on that configuration. Steps 2 and 4 delegate to shared
 * helpers. Any other step, including 3, any unmatched column name, and any failed step-1 lookup
 * give an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Clase de servicios de información para los datos relacionados al segmentado SOS en la plataforma.
    /// </summary>
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {

        /// <summary>
        /// Obtiene un arreglo de <see cref="NameValue"/> representando un catálogo para una columna dada, utilizando el tipo de columna
        /// <paramref name="tenantId">Identificador del cliente</paramref>
        /// <paramref name="dataSetColumn">Columna del cubo de datos</paramref>
        /// <paramref name="step">Número del paso en el wizard</paramref>
        /// <paramref name="selectedValues">Valores opcionalmente seleccionados previamente por el usuario</paramref>
        /// </summary>
        public async Task<NameValue[]> GetAlycBankingConcesionariosAccumulatorStepsAsync(int? tenantId, DataSetColumn dataSetColumn, int step, params string[] selectedValues)
        {
            // The comparison is ordinal and case-sensitive, and a null ColumnName simply fails to
            // match because Equals is called on the literal. A null dataSetColumn would throw.
            if ("Sos.Alyc.Operacion.Acumulator".Equals(dataSetColumn.ColumnName))
            {
                // The three branches differ only in the SosBusinesses value used to filter step 0,
                // so a change to one branch usually has to be repeated in the other two.
                if (step == 0)
                {
                    // The display text is the configuration name and the value is its Id as a
                    // string. The list is sorted by name, and AsNoTracking keeps these read-only
                    // rows out of the change tracker. The Id string is what step 1 expects back in
                    // selectedValues[0].
                    return await _sosAcumulatorConfigurationRepository.GetAll()
                        .AsNoTracking()
                        .Where(x => x.TenantId == tenantId && !x.IsDeleted && x.Business == SosBusinesses.Alyc)
                        .OrderBy(x => x.Name)
                        .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                        .ToArrayAsync();
                }
                else if (step == 1
                    && selectedValues != null
                    && selectedValues.Length == 1
                    && long.TryParse(selectedValues[0], out var acumid))
                {
                    // This lookup filters only on id, tenant and the deletion flag, not on
                    // business. If exactly one value was not passed, or that value is not a valid
                    // long, the condition above fails, the chain falls past steps 2 and 4, and the
                    // method returns an empty array. For example, selectedValues of ["12","15"] or
                    // ["abc"] gives an empty result.
                    var config = await _sosAcumulatorConfigurationRepository.GetAll()
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == acumid && x.TenantId == tenantId && !x.IsDeleted);

                    // If no matching non-deleted configuration is found, execution leaves this
                    // branch and reaches the final empty-array return.
                    if (config != null)
                    {
                        // At most seven entries can be added, so a capacity of 8 never needs to
                        // grow.
                        var freqs = new List<NameValue>(8);
                        // The entries always follow the fixed order D, M, B, T, C, S, A, whatever
                        // order the flags were set in. Each caption is localized through L, while
                        // the one-letter codes stay constant. For example, a configuration with
                        // only Mensual and Anual set yields the Mensual caption with "M", then the
                        // Anual caption with "A".
                        if (config.Diario) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Diario.Caption"), "D"));
                        if (config.Mensual) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Mensual.Caption"), "M"));
                        if (config.Bimestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Bimestral.Caption"), "B"));
                        if (config.Trimestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Trimestral.Caption"), "T"));
                        if (config.Cuatrimestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Cuatrimestral.Caption"), "C"));
                        if (config.Semestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Semestral.Caption"), "S"));
                        if (config.Anual) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Anual.Caption"), "A"));

                        // If a configuration has no frequency flag set, the result is an empty
                        // array, just as when no configuration is found.
                        return freqs.ToArray();
                    }
                }
                else if (step == 2)
                {
                    // The list does not depend on tenantId or selectedValues.
                    return GetAcumulatorProperties();
                }
                else if (step == 4)
                {
                    // Step 3 has no case in this method, so it falls through to the empty result.
                    return GetAcumulatorOffsetTypes();
                }
            }
            else if ("Sos.Banking.Operacion.Acumulator".Equals(dataSetColumn.ColumnName))
            {
                if (step == 0)
                {
                    // Same listing as the Alyc branch, filtered to SosBusinesses.Banking.
                    return await _sosAcumulatorConfigurationRepository.GetAll()
                        .AsNoTracking()
                        .Where(x => x.TenantId == tenantId && !x.IsDeleted && x.Business == SosBusinesses.Banking)
                        .OrderBy(x => x.Name)
                        .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                        .ToArrayAsync();
                }
                else if (step == 1
                    && selectedValues != null
                    && selectedValues.Length == 1
                    && long.TryParse(selectedValues[0], out var acumid))
                {
                    // Same single-id lookup as the Alyc branch, again without a business filter.
                    var config = await _sosAcumulatorConfigurationRepository.GetAll()
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == acumid && x.TenantId == tenantId && !x.IsDeleted);

                    if (config != null)
                    {
                        // Builds the same fixed-order frequency list as the Alyc branch.
                        var freqs = new List<NameValue>(8);
                        if (config.Diario) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Diario.Caption"), "D"));
                        if (config.Mensual) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Mensual.Caption"), "M"));
                        if (config.Bimestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Bimestral.Caption"), "B"));
                        if (config.Trimestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Trimestral.Caption"), "T"));
                        if (config.Cuatrimestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Cuatrimestral.Caption"), "C"));
                        if (config.Semestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Semestral.Caption"), "S"));
                        if (config.Anual) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Anual.Caption"), "A"));

                        return freqs.ToArray();
                    }
                }
                else if (step == 2)
                {
                    return GetAcumulatorProperties();
                }
                else if (step == 4)
                {
                    return GetAcumulatorOffsetTypes();
                }
            }
            else if ("Sos.Concesionarios.Operacion.Acumulator".Equals(dataSetColumn.ColumnName))
            {
                if (step == 0)
                {
                    // Same listing as the Alyc branch, filtered to SosBusinesses.Concesionarios.
                    return await _sosAcumulatorConfigurationRepository.GetAll()
                        .AsNoTracking()
                        .Where(x => x.TenantId == tenantId && !x.IsDeleted && x.Business == SosBusinesses.Concesionarios)
                        .OrderBy(x => x.Name)
                        .Select(x => new NameValue(x.Name, Convert.ToString(x.Id)))
                        .ToArrayAsync();
                }
                else if (step == 1
                    && selectedValues != null
                    && selectedValues.Length == 1
                    && long.TryParse(selectedValues[0], out var acumid))
                {
                    // Same single-id lookup as the other two branches.
                    var config = await _sosAcumulatorConfigurationRepository.GetAll()
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == acumid && x.TenantId == tenantId && !x.IsDeleted);

                    if (config != null)
                    {
                        var freqs = new List<NameValue>(8);
                        if (config.Diario) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Diario.Caption"), "D"));
                        if (config.Mensual) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Mensual.Caption"), "M"));
                        if (config.Bimestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Bimestral.Caption"), "B"));
                        if (config.Trimestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Trimestral.Caption"), "T"));
                        if (config.Cuatrimestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Cuatrimestral.Caption"), "C"));
                        if (config.Semestral) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Semestral.Caption"), "S"));
                        if (config.Anual) freqs.Add(new NameValue(L("SosAcumulatorConfiguration.Anual.Caption"), "A"));

                        // Same frequency codes and order as the other two branches.
                        return freqs.ToArray();
                    }
                }
                else if (step == 2)
                {
                    // Steps 2 and 4 return the same shared helper results for all three business
                    // lines.
                    return GetAcumulatorProperties();
                }
                else if (step == 4)
                {
                    return GetAcumulatorOffsetTypes();
                }
            }
            // This one return covers every combination of column and step that is not matched
            // above, so callers get an empty array rather than null.
            return Array.Empty<NameValue>();
        }
    }
}
