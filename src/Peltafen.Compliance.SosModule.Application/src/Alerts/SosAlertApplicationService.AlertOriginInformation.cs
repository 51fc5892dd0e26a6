/*
 * Builds, for one alert, a description of each stored origin rule that raised it: a display name
 * for its data set, column labels, and rows of values. The first call on an instance fills the
 * shared `_dataSetCache` field with the data sets of every resolved `ISegmentedInfoService` for
 * the given tenant. Later calls reuse that cache as long as it holds any entry. A rule with no
 * origin operation keeps its own stored columns and cells, which are regrouped into rows. A rule
 * naming an operation kind is shown as up to ten linked operations from that module's list view,
 * with dates and amounts formatted by localized patterns.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Localization;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Abp.MultiTenancy;
using Abp.Dependency;
using Peltafen.Compliance.Data.InfoServices;
using System;
using Microsoft.AspNetCore.Hosting;
using Peltafen.Compliance.Data.Rules;
using System.Linq.Dynamic.Core;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.SosModule.Alyc;
using Peltafen.Compliance.SosModule.Banking;
using Peltafen.Compliance.SosModule.Concesionarios;
using Peltafen.Compliance.SosModule.Cva;
using Peltafen.Compliance.SosModule.Psp;
using Peltafen.Compliance.SosModule.Sgr;
using System.Globalization;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosAlertApplicationService : SosApplicationServiceBase, ISosAlertApplicationService
    {
        /// <summary>
        /// Runs every query on the caller's `cntx` with `AsNoTracking`, so nothing loaded here is
        /// tracked or changed on that context. Returns one `RuleResult` per origin rule of
        /// `alertId`. `tenantId` is used only when the data set cache has to be filled.
        /// </summary>
        public async Task<SosAlertOriginInformation> GetAlertOriginInformationAsync(long alertId, int tenantId, ComplianceDbContext cntx)
        {
            // Number format for the amount columns: separators come from the "Globals"
            // localization source and decimals are fixed at two. If the separators were "," and
            // ".", then 1234567.891 formatted with "N" would give "1.234.567,89".
            NumberFormatInfo nfi = new NumberFormatInfo
            {
                NumberDecimalSeparator = LocalizationManager.GetString("Globals", "Fmt.NumberDecimalSeparator"),
                NumberGroupSeparator = LocalizationManager.GetString("Globals", "Fmt.NumberGroupSeparator"),
                NumberDecimalDigits = 2
            };

            // The cache is an instance field, so once filled it is shared by all later calls on
            // this instance. It is rebuilt only when it is null or has no entries.
            if (_dataSetCache == null || _dataSetCache.Count == 0)
            {
                // `ResolveAll` hands back every registered implementation. Each one is released in
                // the `finally` below, so every resolved instance is returned to the container
                // even if loading throws.
                var services = IocManager.Instance.ResolveAll<ISegmentedInfoService>();
                try
                {
                    // The dictionary is keyed by `ServiceName`. If two services report the same
                    // name, the indexer assignment keeps the data sets of the one loaded later.
                    _dataSetCache = new Dictionary<string, DataSet[]>(services.Length);
                    foreach (var service in services)
                    {
                        _dataSetCache[service.ServiceName] = await service.GetDataSetsAsync(tenantId);
                    }
                }
                finally
                {
                    // Releases the services in reverse order of resolution, after all data sets
                    // have been awaited.
                    for (int i = services.Length - 1; i >= 0; i--)
                    {
                        IocManager.Instance.Release(services[i]);
                    }
                }
            }

            var result = new SosAlertOriginInformation();

            // The rule list is fully materialized before the loop, so the per-rule queries below
            // run on the same context only after this one has been read.
            var rules = await cntx.SosAlertOriginRule.AsNoTracking().Where(x => x.AlertId == alertId).ToListAsync();

            foreach (var rule in rules)
            {
                // Copies the stored rule fields. Labels, records and the display name are filled
                // in by the steps that follow.
                var ruleInformation = new RuleResult
                {
                    OriginOperation = rule.OriginOperation,
                    InfoServiceName = rule.InfoServiceName,
                    DataSetName = rule.DataSetName,
                    IsMatch = rule.IsMatch,
                    Count = rule.Count
                };

                // The display name is found by service name and then by data set name. If several
                // data sets share a name, `FirstOrDefault` takes the first.
                if (_dataSetCache.ContainsKey(rule.InfoServiceName))
                {
                    var dataSet = _dataSetCache[rule.InfoServiceName].FirstOrDefault(x => x.Name == rule.DataSetName);

                    if (dataSet != null)
                    {
                        ruleInformation.DataSetDisplayName = dataSet.DisplayName;
                    }
                }

                // Falls back to the raw `DataSetName` when the service is not cached, the data set
                // is not found, or its display name is blank. The field therefore always ends up
                // with some text, unless the stored name is blank as well.
                if (string.IsNullOrWhiteSpace(ruleInformation.DataSetDisplayName))
                {
                    ruleInformation.DataSetDisplayName = rule.DataSetName;
                }

                // A blank `OriginOperation` means the rule stored its own snapshot: column labels
                // in one table and one row per cell in another.
                if (string.IsNullOrWhiteSpace(rule.OriginOperation))
                {
                    // Labels are ordered by `Order`, so label i lines up with value i in each
                    // record, given that cells below are sorted by `ColumnOrder`.
                    var columns = await cntx.SosAlertOriginRuleColumn.AsNoTracking()
                        .Where(x => x.RuleId == rule.Id)
                        .OrderBy(x => x.Order)
                        .ToListAsync();
                    foreach (var column in columns)
                    {
                        ruleInformation.ColumnLabels.Add(column.ColumnLabel);
                    }
                    // Cells arrive one per row. Sorting by `RecordNumber` and then `ColumnOrder`
                    // keeps each record's cells together and in column order, which the grouping
                    // loop relies on.
                    var records = await cntx.SosAlertOriginRuleRecord.AsNoTracking()
                        .Where(x => x.RuleId == rule.Id)
                        .OrderBy(x => x.RecordNumber)
                        .ThenBy(x => x.ColumnOrder)
                        .ToListAsync();

                    // The -1 start makes the first cell open a new row for any other record
                    // number. Example: cells (1,"a"), (1,"b"), (2,"c") produce rows ["a","b"] and
                    // ["c"].
                    int lastNum = -1;
                    RuleResultRecord resultRecord = null;

                    foreach (var record in records)
                    {
                        // A change in record number closes the row being built and starts the next
                        // one.
                        if (lastNum != record.RecordNumber)
                        {
                            if (resultRecord != null)
                            {
                                ruleInformation.Records.Add(resultRecord);
                            }
                            lastNum = record.RecordNumber;
                            // The row's identifier comes from the first cell of each record. The
                            // `OriginIdentifier` values of later cells in that record are not
                            // read.
                            resultRecord = new RuleResultRecord(record.OriginIdentifier);
                        }
                        resultRecord.Columns.Add(record.ColumnValue);
                    }
                    // Adds the last open row. When there are no cells, no row was started and
                    // `Records` stays empty.
                    if (resultRecord != null)
                    {
                        ruleInformation.Records.Add(resultRecord);
                    }
                }
                // ALYC
                else if ("AlycOperacion".Equals(rule.OriginOperation))
                {
                    // The four captions are added in the same order as the four values each row
                    // receives below.
                    ruleInformation.ColumnLabels.Add(L("SosAlycOperacion.FechaOperacion.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosAlycOperacion.OperacionNro.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosAlycOperacion.OperacionTipoId.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosAlycOperacion.MontoMonedaLocal.Caption"));
                    // Picks list-view rows whose `Id` is among the operations linked to this alert
                    // with kind "AlycOperacion". The filter uses `rule.AlertId` and the kind, not
                    // the rule's own id, so every rule of this alert with the same kind shows the
                    // same operations. `TagWith` puts its text into the generated SQL as a
                    // comment. `Take(10)` caps the list at ten, and with no ordering the database
                    // picks which ten.
                    var records = await cntx.Set<SosAlycOperacionListView>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking().Where(x => cntx.SosAlertOriginOperation.Where(y => y.AlertId == rule.AlertId && y.OperationKind == "AlycOperacion").Select(y => y.OperationId).Contains(x.Id)).Take(10).ToListAsync();
                    foreach (var record in records)
                    {
                        var resultRecord = new RuleResultRecord(record.Id);
                        // The date pattern is looked up from the "Globals" source once for each
                        // row.
                        resultRecord.Columns.Add(record.FechaOperacion.ToString(LocalizationManager.GetString("Globals", "Fmt.Date")));
                        resultRecord.Columns.Add(record.OperacionNro);
                        resultRecord.Columns.Add(record.OperacionTipoDescription);
                        // Formats the amount with `nfi`: two decimals and the localized
                        // separators.
                        resultRecord.Columns.Add(record.MontoMonedaLocal.ToString("N", nfi));
                        ruleInformation.Records.Add(resultRecord);
                    }
                }
                // Banking
                else if ("BankingOperacion".Equals(rule.OriginOperation))
                {
                    // Same four-column layout and ten-row cap as the ALYC branch, read from the
                    // Banking list view for operations of kind "BankingOperacion".
                    ruleInformation.ColumnLabels.Add(L("SosBankingOperacion.FechaOperacion.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosBankingOperacion.OperacionNro.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosBankingOperacion.OperacionTipoId.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosBankingOperacion.MontoMonedaLocal.Caption"));
                    var records = await cntx.Set<SosBankingOperacionListView>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking().Where(x => cntx.SosAlertOriginOperation.Where(y => y.AlertId == rule.AlertId && y.OperationKind == "BankingOperacion").Select(y => y.OperationId).Contains(x.Id)).Take(10).ToListAsync();
                    foreach (var record in records)
                    {
                        var resultRecord = new RuleResultRecord(record.Id);
                        resultRecord.Columns.Add(record.FechaOperacion.ToString(LocalizationManager.GetString("Globals", "Fmt.Date")));
                        resultRecord.Columns.Add(record.OperacionNro);
                        resultRecord.Columns.Add(record.OperacionTipoDescription);
                        resultRecord.Columns.Add(record.MontoMonedaLocal.ToString("N", nfi));
                        ruleInformation.Records.Add(resultRecord);
                    }
                }
                // Concesionarios
                else if ("ConcesionariosOperacion".Equals(rule.OriginOperation))
                {
                    // Same layout and cap as above, using the Concesionarios list view and kind
                    // "ConcesionariosOperacion".
                    ruleInformation.ColumnLabels.Add(L("SosConcesionariosOperacion.FechaOperacion.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosConcesionariosOperacion.OperacionNro.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosConcesionariosOperacion.OperacionTipoId.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosConcesionariosOperacion.MontoMonedaLocal.Caption"));
                    var records = await cntx.Set<SosConcesionariosOperacionListView>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking().Where(x => cntx.SosAlertOriginOperation.Where(y => y.AlertId == rule.AlertId && y.OperationKind == "ConcesionariosOperacion").Select(y => y.OperationId).Contains(x.Id)).Take(10).ToListAsync();
                    foreach (var record in records)
                    {
                        var resultRecord = new RuleResultRecord(record.Id);
                        resultRecord.Columns.Add(record.FechaOperacion.ToString(LocalizationManager.GetString("Globals", "Fmt.Date")));
                        resultRecord.Columns.Add(record.OperacionNro);
                        resultRecord.Columns.Add(record.OperacionTipoDescription);
                        resultRecord.Columns.Add(record.MontoMonedaLocal.ToString("N", nfi));
                        ruleInformation.Records.Add(resultRecord);
                    }
                }
                // PSP
                else if ("PspOperacion".Equals(rule.OriginOperation))
                {
                    // Same layout and cap, using the PSP list view and kind "PspOperacion".
                    ruleInformation.ColumnLabels.Add(L("SosPspOperacion.FechaOperacion.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosPspOperacion.OperacionNro.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosPspOperacion.OperacionTipoId.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosPspOperacion.MontoMonedaLocal.Caption"));
                    var records = await cntx.Set<SosPspOperacionListView>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking().Where(x => cntx.SosAlertOriginOperation.Where(y => y.AlertId == rule.AlertId && y.OperationKind == "PspOperacion").Select(y => y.OperationId).Contains(x.Id)).Take(10).ToListAsync();
                    foreach (var record in records)
                    {
                        var resultRecord = new RuleResultRecord(record.Id);
                        resultRecord.Columns.Add(record.FechaOperacion.ToString(LocalizationManager.GetString("Globals", "Fmt.Date")));
                        resultRecord.Columns.Add(record.OperacionNro);
                        resultRecord.Columns.Add(record.OperacionTipoDescription);
                        resultRecord.Columns.Add(record.MontoMonedaLocal.ToString("N", nfi));
                        ruleInformation.Records.Add(resultRecord);
                    }
                }
                // SGR
                else if ("SgrOperacion".Equals(rule.OriginOperation))
                {
                    // Same layout and cap, using the SGR list view and kind "SgrOperacion".
                    ruleInformation.ColumnLabels.Add(L("SosSgrOperacion.FechaOperacion.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosSgrOperacion.OperacionNro.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosSgrOperacion.OperacionTipoId.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosSgrOperacion.MontoMonedaLocal.Caption"));
                    var records = await cntx.Set<SosSgrOperacionListView>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking().Where(x => cntx.SosAlertOriginOperation.Where(y => y.AlertId == rule.AlertId && y.OperationKind == "SgrOperacion").Select(y => y.OperationId).Contains(x.Id)).Take(10).ToListAsync();
                    foreach (var record in records)
                    {
                        var resultRecord = new RuleResultRecord(record.Id);
                        resultRecord.Columns.Add(record.FechaOperacion.ToString(LocalizationManager.GetString("Globals", "Fmt.Date")));
                        resultRecord.Columns.Add(record.OperacionNro);
                        resultRecord.Columns.Add(record.OperacionTipoDescription);
                        resultRecord.Columns.Add(record.MontoMonedaLocal.ToString("N", nfi));
                        ruleInformation.Records.Add(resultRecord);
                    }
                }
                // CVA
                else if ("CvaOperacion".Equals(rule.OriginOperation))
                {
                    // Same layout and cap, using the CVA list view and kind "CvaOperacion".
                    ruleInformation.ColumnLabels.Add(L("SosCvaOperacion.FechaOperacion.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosCvaOperacion.OperacionNro.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosCvaOperacion.OperacionTipoId.Caption"));
                    ruleInformation.ColumnLabels.Add(L("SosCvaOperacion.MontoMonedaLocal.Caption"));
                    var records = await cntx.Set<SosCvaOperacionListView>().TagWith("Hint: OPTION (RECOMPILE)").AsNoTracking().Where(x => cntx.SosAlertOriginOperation.Where(y => y.AlertId == rule.AlertId && y.OperationKind == "CvaOperacion").Select(y => y.OperationId).Contains(x.Id)).Take(10).ToListAsync();
                    foreach (var record in records)
                    {
                        var resultRecord = new RuleResultRecord(record.Id);
                        resultRecord.Columns.Add(record.FechaOperacion.ToString(LocalizationManager.GetString("Globals", "Fmt.Date")));
                        resultRecord.Columns.Add(record.OperacionNro);
                        resultRecord.Columns.Add(record.OperacionTipoDescription);
                        resultRecord.Columns.Add(record.MontoMonedaLocal.ToString("N", nfi));
                        ruleInformation.Records.Add(resultRecord);
                    }
                }
                // Every rule is added. One whose `OriginOperation` matches none of the branches
                // keeps only its copied fields and display name, with no labels or records.
                result.Rules.Add(ruleInformation);
            }

            // Rules appear in the order the rules query returned them. That query has no ordering,
            // so the order is whatever the database yields.
            return result;
        }
    }
}
