/*
 * Builds a person-information result set from one person's Sos accumulators in one tenant. It
 * makes one table per accumulator configuration and one localized, formatted row per accumulator.
 * GetPersonInformationAsync validates the ids and checks the Sos feature. It then loads the
 * accumulators with their configuration in one no-tracking query and groups them by configuration.
 * It returns null when the feature is off or nothing was found.
 */
using Abp.Application.Features;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.Localization;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Data.InfoServices;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule.PersonInformationServices
{
    public class AcumulatorsPersonInformationService : IPersonInformationService
    {
        private readonly IFeatureChecker _featureChecker;
        private readonly ILocalizationManager _localizationManager;
        private readonly IRepository<SosAcumulator, string> _sosAcumulatorRepository;

        public AcumulatorsPersonInformationService(IFeatureChecker featureChecker,
            ILocalizationManager localizationManager,
            IRepository<SosAcumulator, string> sosAcumulatorRepository)
        {
            _featureChecker = featureChecker;
            _localizationManager = localizationManager;
            _sosAcumulatorRepository = sosAcumulatorRepository;
        }

        private string L(string name) => _localizationManager.GetString("Sos", name);
        /// <summary>
        /// The Sos text is used as a composite format string, so {0}, {1} and so on take args in
        /// order.
        /// </summary>
        private string L(string name, params Object[] args) => string.Format(L(name), args);
        private string LGlobals(string name) => _localizationManager.GetString("Globals", name);

        /// <summary>
        /// Both separators are read from Globals localization on each access, not from the thread
        /// culture.
        /// </summary>
        private string NumberDecimalSeparator => _localizationManager.GetString("Globals", "Fmt.NumberDecimalSeparator");
        private string NumberGroupSeparator => _localizationManager.GetString("Globals", "Fmt.NumberGroupSeparator");

        [UnitOfWork]
        public async Task<InfoServiceResultSet> GetPersonInformationAsync(int tenantId, long personId)
        {
            ThrowHelper.EnsureTenantId(tenantId);
            if (personId <= 0) throw new System.ArgumentException("Argument personId must be greater than 0", nameof(personId));

            // Přeskočit, pokud není povoleno domain
            if (!await _featureChecker.IsEnabledAsync(tenantId, "Sos")) return null;

            // A new NumberFormatInfo keeps its defaults apart from the two separators, so "N"
            // gives two decimals: 1234.5 with decimal "," and group " " becomes "1 234,50".
            var nfi = new NumberFormatInfo()
            {
                NumberDecimalSeparator = this.NumberDecimalSeparator,
                NumberGroupSeparator = this.NumberGroupSeparator
            };

            var result = new InfoServiceResultSet()
            {
                Header = L("AcumulatorsPersonInformationService.DisplayName")
            };

            // Include loads the configuration that grouping and the table headers read. The tenant
            // condition is part of the query itself.
            var acumulators = await _sosAcumulatorRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.AcumulatorConfiguration)
                .Where(x => x.PersonId == personId && x.TenantId == tenantId)
                .ToListAsync();

            // The comparer decides which configurations are equal, because no-tracking queries may
            // create a separate configuration instance for each accumulator.
            var comparer = new SosAcumulatorConfigurationEqualityComparer();

            foreach (var group in acumulators.GroupBy(x => x.AcumulatorConfiguration, comparer))
            {
                // The placeholders get the configuration name, the Globals risk-level label and
                // the Sos label for the business. An undefined Business value makes Enum.GetName
                // return null, so the key becomes "SosBusinesses.".
                var tableResult = new InfoServiceTableResult()
                {
                    Header = L("AcumulatorsPersonInformationService.AcumulatorInfo", group.Key.Name, LGlobals($"Lbl.RiskLevel.{group.Key.RiskLevel}"), L("SosBusinesses." + Enum.GetName(group.Key.Business)))
                };

                // There are nine headers, and their order must match the nine values added to each
                // record below.
                tableResult.ColumnHeaders.Add(L("AcumulatorsPersonInformationService.ColHeader.PeriodKind"));
                tableResult.ColumnHeaders.Add(L("AcumulatorsPersonInformationService.ColHeader.StartOfPeriod"));
                tableResult.ColumnHeaders.Add(L("AcumulatorsPersonInformationService.ColHeader.EndOfPeriod"));
                tableResult.ColumnHeaders.Add(L("AcumulatorsPersonInformationService.ColHeader.Count"));
                tableResult.ColumnHeaders.Add(L("AcumulatorsPersonInformationService.ColHeader.Total"));
                tableResult.ColumnHeaders.Add(L("AcumulatorsPersonInformationService.ColHeader.Average"));
                tableResult.ColumnHeaders.Add(L("AcumulatorsPersonInformationService.ColHeader.AnualAverage"));
                tableResult.ColumnHeaders.Add(L("AcumulatorsPersonInformationService.ColHeader.Maximum"));
                tableResult.ColumnHeaders.Add(L("AcumulatorsPersonInformationService.ColHeader.Minimum"));

                foreach (var acc in group)
                {
                    // Rows keep the order the query returned and are not sorted by period. Count
                    // uses the current culture, while the dates use the Globals Fmt.Date pattern.
                    tableResult.Records.Add(new InfoServiceTableRecord()
                    {
                        Columns = new Collection<string>()
                        {
                            L("AcumulatorsPersonInformationService.PeriodKind."+acc.PeriodKind),
                            acc.StartOfPeriod.ToString(LGlobals("Fmt.Date")),
                            acc.EndOfPeriod.ToString(LGlobals("Fmt.Date")),
                            Convert.ToString(acc.Count),
                            acc.Total.ToString("N", nfi),
                            acc.Average.ToString("N", nfi),
                            acc.AnualAverage.ToString("N", nfi),
                            acc.Maximum.ToString("N", nfi),
                            acc.Minimum.ToString("N", nfi)
                        }
                    });
                }

                result.Tables.Add(tableResult);
            }

            // With no tables, the person has no accumulators here, so the caller gets null.
            return result.Tables.Count > 0 ? result : null;
        }
    }
}
