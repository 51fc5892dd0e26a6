/*
 * Evaluates compliance rules for one person against several SOS datasets and offers picker options
 * for building those rules. Each evaluation runs the same way: resolve named repositories for the
 * tenant, initialize the dataset, and build a segment. The segment is the dataset plus an SOS
 * layer, with the rule's conditions applied for that person. SegmentService then counts the
 * matching rows, ComputeIsMatch turns that count into IsMatch, and rows are read into records only
 * when the count is positive. For the acumulator columns, the option methods act as a three-step
 * picker: step 0 picks an acumulator, step 1 picks one of its enabled periods, and step 2 picks a
 * property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.UI;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Builders;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.Data.Query;
using Peltafen.Compliance.Data.Rules;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Errors;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using EFQueryableExtensions = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// Implements SOS segmented datasets/reports.
    /// </summary>
    public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
    {
        #region Execute rule segmented by DS

        #region DataSets Sos

        #region Concesionarios Operación

        /// <summary>
        /// Starts a segment builder on the dataset for the tenant and adds the concesionarios
        /// operación layer. ApplyConditionsAsync then adds the rule's conditions scoped to personId
        /// before the segment is built. It uses the ApplyConditionsAsync overload without the extra
        /// boolean that the cuenta/person builder passes.
        /// </summary>
        private async Task<Segment> BuildForRule_ConcesionariosOperacionAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            return await ApplyConditionsAsync(SegmentBuilder.New(dataSet, tenantId)
                .WithSegmentLayers(InitializeLayer_SosConcesionariosOperacion()), tenantId, personId, rule)
                .BuildAsync();
        }

        /// <summary>
        /// Runs one rule against the concesionarios operación dataset and returns labels, count,
        /// match flag and rows. The order matters: column labels come from the built segment's
        /// statement, and the count decides both IsMatch and whether rows are read at all.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_ConcesionariosOperationAsync(int? tenantId, long personId, Rule rule)
        {
            #region Definiciones de Data Set

            // Both sources are looked up by name for the tenant and passed together into the
            // dataset initializer, so the dataset draws on the operations source and the customer
            // output source.
            var repPSp = await GetRepositoryAsync(tenantId, "SosConcesionariosOperacion", true);
            var repPerson = await GetRepositoryAsync(tenantId, "People.Customer.Output", true);

            var dataSet = InitializeDS_ConcesionariosOperacion(tenantId, repPSp, repPerson);

            #endregion Definiciones de Data Set

            // OriginOperation tags the result with its source operation; the cuenta/person and
            // customer variants leave it unset.
            var ruleResult = new RuleResult
            {
                OriginOperation = "ConcesionariosOperacion",
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName,
            };

            var segment = await BuildForRule_ConcesionariosOperacionAsync(dataSet, tenantId, personId, rule);
            // The "Id" column is left out of the labels because its value becomes each record's
            // key. Labels here and record values below are read with the same filter over the same
            // column list, so label N matches value N in every record.
            foreach (var column in segment.Statement.Columns.Where(x => !("Id").Equals(x.ColumnName)))
            {
                ruleResult.ColumnLabels.Add(column.Name);
            }

            try
            {
                // A failed count is rethrown as a PeltafenComplianceException. Its message joins
                // the localized failure text with the dataset's display name, it names this
                // method's full name as the location, and it keeps the original exception as
                // inner.
                ruleResult.Count = SegmentService.CountSegmentedData(tenantId, segment, true);
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Concesionarios.Operacion"), $"{GetType().FullName}.{nameof(ExecuteRule_ConcesionariosOperationAsync)}", ex);
            }
            // IsMatch depends only on the rule and the count, so it is set even when no rows are
            // read afterwards.
            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);
            // With a count of zero the data query is skipped entirely and no records are added.
            if (ruleResult.Count > 0)
            {
                try
                {
                    foreach (var model in SegmentService.GetSegmentedData(tenantId, segment, true))
                    {
                        // The row's "Id" value, converted with Convert.ToString, keys the record.
                        // The remaining values are read by column Name and converted with
                        // ConvertToString, in the same order as ColumnLabels.
                        var ruleRecord = new RuleResultRecord(Convert.ToString(model["Id"]));
                        foreach (var column in segment.Statement.Columns.Where(x => !("Id").Equals(x.ColumnName)))
                        {
                            ruleRecord.Columns.Add(ConvertToString(model[column.Name]));
                        }

                        ruleResult.Records.Add(ruleRecord);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while reading or converting rows is wrapped like the count
                    // failure, using a different localized key, so callers can tell which phase
                    // failed.
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Concesionarios.Operacion"), $"{GetType().FullName}.{nameof(ExecuteRule_ConcesionariosOperationAsync)}", ex);
                }
            }

            return ruleResult;
        }

        /// <summary>
        /// Gives no build-step options for this dataset, whatever the column, step or selection.
        /// There is no await, so the task completes synchronously.
        /// </summary>
        private async Task<NameValue[]> GetDSColBuildStepOptions_ConcesionariosOperacionAsync(int? tenantId, DataSetColumn dataSetColumn, int step, string[] selectedValues)
        {
            return Array.Empty<NameValue>();
        }

        /// <summary>
        /// Gives no value options for any column of this dataset.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_ConcesionariosOperationAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            return Array.Empty<NameValue>();
        }

        #endregion Concesionarios Operación

        #region Cuenta Person

        /// <summary>
        /// Same builder pattern as the others, but it passes false as an extra argument to
        /// ApplyConditionsAsync, which changes how that method applies the rule for this dataset.
        /// </summary>
        private async Task<Segment> BuildForRule_CuentaPersonAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            return await ApplyConditionsAsync(SegmentBuilder.New(dataSet, tenantId)
                .WithSegmentLayers(InitializeLayer_SosCuentaPerson()), tenantId, personId, rule, false)
                .BuildAsync();
        }

        /// <summary>
        /// Follows the same count-then-read flow as the concesionarios operación evaluation, over
        /// the account and account-person sources, and sets no OriginOperation.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_CuentaPersonAsync(int? tenantId, long personId, Rule rule)
        {
            #region Definiciones de Data Set

            var repCuenta = await GetRepositoryAsync(tenantId, "SosCuenta", true);
            var repCuentaPerson = await GetRepositoryAsync(tenantId, "SosCuentaPerson", true);

            // This initializer takes no tenantId; the tenant only reaches the repository lookups
            // above and the segment builder.
            var dataSet = InitializeDS_CuentaPerson(repCuenta, repCuentaPerson);

            #endregion Definiciones de Data Set

            // OriginOperation stays unset here, unlike the operation datasets.
            var ruleResult = new RuleResult
            {
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName,
            };

            // The segment must exist before labels are read, because the label list is its
            // statement's column list minus "Id".
            var segment = await BuildForRule_CuentaPersonAsync(dataSet, tenantId, personId, rule);
            foreach (var column in segment.Statement.Columns.Where(x => !("Id").Equals(x.ColumnName)))
            {
                ruleResult.ColumnLabels.Add(column.Name);
            }

            try
            {
                ruleResult.Count = SegmentService.CountSegmentedData(tenantId, segment, true);
            }
            catch (Exception ex)
            {
                // The localized dataset name in the wrapped message identifies cuenta/person as
                // the failing dataset.
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.CuentaPerson"), $"{GetType().FullName}.{nameof(ExecuteRule_CuentaPersonAsync)}", ex);
            }
            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);
            if (ruleResult.Count > 0)
            {
                try
                {
                    foreach (var model in SegmentService.GetSegmentedData(tenantId, segment, true))
                    {
                        var ruleRecord = new RuleResultRecord(Convert.ToString(model["Id"]));
                        foreach (var column in segment.Statement.Columns.Where(x => !("Id").Equals(x.ColumnName)))
                        {
                            ruleRecord.Columns.Add(ConvertToString(model[column.Name]));
                        }

                        ruleResult.Records.Add(ruleRecord);
                    }
                }
                catch (Exception ex)
                {
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.CuentaPerson"), $"{GetType().FullName}.{nameof(ExecuteRule_CuentaPersonAsync)}", ex);
                }
            }

            return ruleResult;
        }

        /// <summary>
        /// No value options are offered for any cuenta/person column.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_CuentaPersonAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            return Array.Empty<NameValue>();
        }

        #endregion Cuenta Person

        #region Customer

        /// <summary>
        /// Builds the customer segment by adding the customer layer and applying the rule's
        /// conditions for personId.
        /// </summary>
        private async Task<Segment> BuildForRule_CustomerAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            return await ApplyConditionsAsync(SegmentBuilder.New(dataSet, tenantId)
                .WithSegmentLayers(InitializeLayer_SosCustomer()), tenantId, personId, rule)
                .BuildAsync();
        }

        /// <summary>
        /// Same evaluation flow, over the customer output source alone.
        /// </summary>
        private async Task<RuleResult> ExecuteRule_CustomerAsync(int? tenantId, long personId, Rule rule)
        {
            #region Definiciones de Data Set

            var repPerson = await GetRepositoryAsync(tenantId, "People.Customer.Output", true);

            // Only repPerson is passed, by name, so any other parameters of the initializer keep
            // their defaults.
            var dataSet = InitializeDS_Customer(tenantId, repPerson: repPerson);

            #endregion Definiciones de Data Set

            var ruleResult = new RuleResult
            {
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName,
            };

            var segment = await BuildForRule_CustomerAsync(dataSet, tenantId, personId, rule);
            foreach (var column in segment.Statement.Columns.Where(x => !("Id").Equals(x.ColumnName)))
            {
                ruleResult.ColumnLabels.Add(column.Name);
            }

            try
            {
                ruleResult.Count = SegmentService.CountSegmentedData(tenantId, segment, true);
            }
            catch (Exception ex)
            {
                // Count failures name the customer dataset and this method in the wrapped
                // exception.
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Customer"), $"{GetType().FullName}.{nameof(ExecuteRule_CustomerAsync)}", ex);
            }
            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);
            if (ruleResult.Count > 0)
            {
                try
                {
                    foreach (var model in SegmentService.GetSegmentedData(tenantId, segment, true))
                    {
                        var ruleRecord = new RuleResultRecord(Convert.ToString(model["Id"]));
                        foreach (var column in segment.Statement.Columns.Where(x => !("Id").Equals(x.ColumnName)))
                        {
                            ruleRecord.Columns.Add(ConvertToString(model[column.Name]));
                        }

                        ruleResult.Records.Add(ruleRecord);
                    }
                }
                catch (Exception ex)
                {
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Customer"), $"{GetType().FullName}.{nameof(ExecuteRule_CustomerAsync)}", ex);
                }
            }

            return ruleResult;
        }

        /// <summary>
        /// Picker for the customer acumulator column. Step 0 lists acumulators. Step 1 lists the
        /// periods enabled on the one acumulator chosen. Step 2 lists properties. Every other
        /// column or step ends at the empty array at the end of the method.
        /// </summary>
        private async Task<NameValue[]> GetDSColBuildStepOptions_CustomerAsync(int? tenantId, DataSetColumn dataSetColumn, int step, string[] selectedValues)
        {
            if ("Sos.Customer.Acumulator".Equals(dataSetColumn.ColumnName))
            {
                // Step 0 loads, without change tracking, the tenant's acumulators that are not
                // deleted and have SkipPersonId false, ordered by name.
                if (step == 0)
                {
                    // Fetch all non-deleted acumulators for the current tenant and then filter by empty serialized columns in memory.
                    var allIds = await EFQueryableExtensions.ToListAsync(EFQueryableExtensions.AsNoTracking(_sosAcumulatorConfigurationRepository
                        .GetAll())
                        .Where(x => x.TenantId == tenantId
                            && !x.IsDeleted
                            && !x.SkipPersonId)
                        .OrderBy(x => x.Name));
                    // SerializedColumns is JSON, so the filtering happens in memory after loading.
                    // Each value is deserialized with an empty-array default. Only acumulators
                    // with zero columns are offered; one with two stored columns is dropped.
                    var filtered = new List<SosAcumulatorConfiguration>(allIds.Count);
                    foreach (var a in allIds)
                    {
                        var cols = a.SerializedColumns.DeserializeFromJson(Array.Empty<SosAcumulatorColumn>());
                        if (cols.Length == 0)
                        {
                            filtered.Add(a);
                        }
                    }

                    // Each option shows the acumulator's Name and carries its Id as a string,
                    // which step 1 parses back with long.TryParse.
                    return filtered.Select(x => new NameValue(x.Name, Convert.ToString(x.Id))).ToArray();
                }
                // Step 1 needs exactly one selected value that parses as a long. For example,
                // ["42"] gives acumid 42. ["42","7"], [] or ["abc"] fail the check and fall
                // through to the final empty array.
                if (step == 1)
                {
                    if (selectedValues != null && selectedValues.Length == 1 && long.TryParse(selectedValues[0], out var acumid))
                    {
                        // Locate the acumulator by id (and tenant, not deleted) and build options based on enabled flags.
                        var acum = await EFQueryableExtensions.FirstOrDefaultAsync(EFQueryableExtensions.AsNoTracking(_sosAcumulatorConfigurationRepository
                            .GetAll())
                            .Where(x => x.Id == acumid && x.TenantId == tenantId && !x.IsDeleted));
                        // The lookup checks id, tenant and deletion but not SkipPersonId or the
                        // serialized columns. An id that step 0 would not offer can still resolve
                        // here. A missing, deleted or other-tenant id gives the empty array.
                        if (acum != null)
                        {
                            // Adds one option per enabled period flag in the fixed order D, M, B,
                            // T, C, S, A. For example, with Mensual and Anual on, the result is
                            // [(Mensual caption,"M"),(Anual caption,"A")]. With no flag on, the
                            // array is empty.
                            var list = new List<NameValue>(8);
                            if (acum.Diario)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Diario.Caption"), "D"));
                            }
                            if (acum.Mensual)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Mensual.Caption"), "M"));
                            }
                            if (acum.Bimestral)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Bimestral.Caption"), "B"));
                            }
                            if (acum.Trimestral)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Trimestral.Caption"), "T"));
                            }
                            if (acum.Cuatrimestral)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Cuatrimestral.Caption"), "C"));
                            }
                            if (acum.Semestral)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Semestral.Caption"), "S"));
                            }
                            if (acum.Anual)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Anual.Caption"), "A"));
                            }

                            return list.ToArray();
                        }
                    }
                }
                else if (step == 2)
                {
                    // Step 2 ignores selectedValues and the tenant and returns the shared
                    // acumulator property list.
                    return GetAcumulatorProperties();
                }
            }

            // Reached for other columns, steps outside 0–2, or a step 1 selection that fails the
            // checks.
            return Array.Empty<NameValue>();
        }

        /// <summary>
        /// No value options are offered for any customer column.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_CustomerAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            return Array.Empty<NameValue>();
        }

        #endregion Customer

        #region Cva Operación

        /// <summary>
        /// Builds the CVA operación segment the same way as the concesionarios operación one, but
        /// with the CVA layer.
        /// </summary>
        private async Task<Segment> BuildForRule_CvaOperacionAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            return await ApplyConditionsAsync(SegmentBuilder.New(dataSet, tenantId)
                .WithSegmentLayers(InitializeLayer_SosCvaOperacion()), tenantId, personId, rule)
                .BuildAsync();
        }

        /// <summary>
        /// Same flow as the concesionarios operación evaluation; the result is tagged
        /// "CvaOperacion".
        /// </summary>
        private async Task<RuleResult> ExecuteRule_CvaOperationAsync(int? tenantId, long personId, Rule rule)
        {
            #region Definiciones de Data Set

            // The CVA operations source is combined with the customer output source in the
            // dataset.
            var repPSp = await GetRepositoryAsync(tenantId, "SosCvaOperacion", true);
            var repPerson = await GetRepositoryAsync(tenantId, "People.Customer.Output", true);

            var dataSet = InitializeDS_CvaOperacion(tenantId, repPSp, repPerson);

            #endregion Definiciones de Data Set

            var ruleResult = new RuleResult
            {
                OriginOperation = "CvaOperacion",
                InfoServiceName = rule.InfoServiceName,
                DataSetName = rule.DataSetName,
                DataSetDisplayName = rule.DataSetDisplayName,
            };

            var segment = await BuildForRule_CvaOperacionAsync(dataSet, tenantId, personId, rule);
            foreach (var column in segment.Statement.Columns.Where(x => !("Id").Equals(x.ColumnName)))
            {
                ruleResult.ColumnLabels.Add(column.Name);
            }

            try
            {
                // Count failures name the CVA dataset and this method in the wrapped exception.
                ruleResult.Count = SegmentService.CountSegmentedData(tenantId, segment, true);
            }
            catch (Exception ex)
            {
                throw new PeltafenComplianceException(LData("InfoServices.CountSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Cva.Operacion"), $"{GetType().FullName}.{nameof(ExecuteRule_CvaOperationAsync)}", ex);
            }
            ruleResult.IsMatch = ComputeIsMatch(rule, ruleResult.Count);
            if (ruleResult.Count > 0)
            {
                try
                {
                    // Rows are read only when the count above was positive; each becomes a record
                    // keyed by "Id", with values in label order.
                    foreach (var model in SegmentService.GetSegmentedData(tenantId, segment, true))
                    {
                        var ruleRecord = new RuleResultRecord(Convert.ToString(model["Id"]));
                        foreach (var column in segment.Statement.Columns.Where(x => !("Id").Equals(x.ColumnName)))
                        {
                            ruleRecord.Columns.Add(ConvertToString(model[column.Name]));
                        }

                        ruleResult.Records.Add(ruleRecord);
                    }
                }
                catch (Exception ex)
                {
                    throw new PeltafenComplianceException(LData("InfoServices.GetSegmentedData.Failed") + " - " + L("DS.DisplayName.Sos.Cva.Operacion"), $"{GetType().FullName}.{nameof(ExecuteRule_CvaOperationAsync)}", ex);
                }
            }

            return ruleResult;
        }

        /// <summary>
        /// Same three-step acumulator picker as the customer dataset, matched on the CVA acumulator
        /// column name. Any change to the step logic has to be made in both places to keep them
        /// alike.
        /// </summary>
        private async Task<NameValue[]> GetDSColBuildStepOptions_CvaOperacionAsync(int? tenantId, DataSetColumn dataSetColumn, int step, string[] selectedValues)
        {
            if ("Sos.Cva.Operacion.Acumulator".Equals(dataSetColumn.ColumnName))
            {
                // Step 0 keeps only the tenant's live acumulators with SkipPersonId false and no
                // serialized columns, ordered by name.
                if (step == 0)
                {
                    // Fetch all non-deleted acumulators for the current tenant and then filter by empty serialized columns in memory.
                    var allIds = await EFQueryableExtensions.ToListAsync(EFQueryableExtensions.AsNoTracking(_sosAcumulatorConfigurationRepository
                        .GetAll())
                        .Where(x => x.TenantId == tenantId
                            && !x.IsDeleted
                            && !x.SkipPersonId)
                        .OrderBy(x => x.Name));
                    var filtered = new List<SosAcumulatorConfiguration>(allIds.Count);
                    foreach (var a in allIds)
                    {
                        var cols = a.SerializedColumns.DeserializeFromJson(Array.Empty<SosAcumulatorColumn>());
                        if (cols.Length == 0)
                        {
                            filtered.Add(a);
                        }
                    }

                    return filtered.Select(x => new NameValue(x.Name, Convert.ToString(x.Id))).ToArray();
                }
                if (step == 1)
                {
                    // Exactly one selected value that parses as a long is required; anything else
                    // gives the empty array.
                    if (selectedValues != null && selectedValues.Length == 1 && long.TryParse(selectedValues[0], out var acumid))
                    {
                        // Locate the acumulator by id (and tenant, not deleted) and build options based on enabled flags.
                        var acum = await EFQueryableExtensions.FirstOrDefaultAsync(EFQueryableExtensions.AsNoTracking(_sosAcumulatorConfigurationRepository
                            .GetAll())
                            .Where(x => x.Id == acumid && x.TenantId == tenantId && !x.IsDeleted));
                        if (acum != null)
                        {
                            // Enabled flags map to codes D, M, B, T, C, S, A in that order, each
                            // shown with its localized caption.
                            var list = new List<NameValue>(8);
                            if (acum.Diario)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Diario.Caption"), "D"));
                            }
                            if (acum.Mensual)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Mensual.Caption"), "M"));
                            }
                            if (acum.Bimestral)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Bimestral.Caption"), "B"));
                            }
                            if (acum.Trimestral)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Trimestral.Caption"), "T"));
                            }
                            if (acum.Cuatrimestral)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Cuatrimestral.Caption"), "C"));
                            }
                            if (acum.Semestral)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Semestral.Caption"), "S"));
                            }
                            if (acum.Anual)
                            {
                                list.Add(new NameValue(L("SosAcumulatorConfiguration.Anual.Caption"), "A"));
                            }

                            return list.ToArray();
                        }
                    }
                }
                else if (step == 2)
                {
                    // Step 2 gives the same acumulator properties whatever was selected earlier.
                    return GetAcumulatorProperties();
                }
            }

            return Array.Empty<NameValue>();
        }

        /// <summary>
        /// No value options are offered for any CVA operación column.
        /// </summary>
        private async Task<NameValue[]> GetDSColValueOptions_CvaOperationAsync(int? tenantId, DataSetColumn dataSetColumn)
        {
            return Array.Empty<NameValue>();
        }

        #endregion Cva Operación

        #region Psp Operación

        /// <summary>
        /// Builds the PSP operación segment by adding the PSP layer and applying the rule's
        /// conditions for personId, in the same way as the other operation builders.
        /// </summary>
        private async Task<Segment> BuildForRule_PspOperacionAsync(DataSet dataSet, int? tenantId, long personId, Rule rule)
        {
            return await ApplyConditionsAsync(SegmentBuilder.New(dataSet, tenantId)
                .WithSegmentLayers(InitializeLayer_SosPspOperacion()), tenantId, personId, rule)
                .BuildAsync();
        }

        #endregion Psp Operación

        #endregion DataSets Sos

        #endregion Execute rule segmented by DS
    }
}
