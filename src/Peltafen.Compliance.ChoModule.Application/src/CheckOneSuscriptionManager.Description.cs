/*
 * Computes, for one tenant, whether running more queries would reach or pass the monthly query
 * limit set as a tenant feature. GetAlertBatchEvaluationSuscription counts the people about to be
 * processed and adds up the queries already used. It then reads the limit and the overflow method
 * from the tenant's feature values. It returns a DTO with those counts and flags that tell the
 * caller whether to warn or stop.
 */
namespace Peltafen.Compliance.ChoModule
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Abp.Application.Services;
    using System.Linq.Expressions;
    using Abp.UI;
    using Abp.Domain.Repositories;
    using Abp.Timing;
    using ChoModule.Entities;
    using Peltafen.Compliance.MultiTenancy;
    using Peltafen.Compliance.ChoModule.Batch;
    using Peltafen.Compliance.People.Suppliers;
    using Peltafen.Compliance.People.Customers;

    public class CheckOneSuscriptionManager : ApplicationService
    {
        private readonly TenantManager _tenantManager;
        private readonly CheckOneRepository _checkOneRepository;
        private readonly IRepository<CheckOneBatchControlConfig, long> _choBatchControlConfigRepository;
        private readonly IRepository<Supplier, long> _suppliersRepository;
        private readonly IRepository<Customer, long> _customerRepository;
        private readonly IRepository<CheckOneBatchControlRecord, long> _choBatchControlRecordRepository;

        public CheckOneSuscriptionManager(TenantManager tenantManager,
            CheckOneRepository checkOneRepository,
            IRepository<CheckOneBatchControlConfig, long> choBatchControlConfigRepository,
            IRepository<CheckOneBatchControlRecord, long> choBatchControlRecordRepository,
            IRepository<Supplier, long> suppliersRepository,
            IRepository<Customer, long> customerRepository
            )
        {
            _tenantManager = tenantManager;
            _suppliersRepository = suppliersRepository;
            _customerRepository = customerRepository;
            _checkOneRepository = checkOneRepository;
            _choBatchControlConfigRepository = choBatchControlConfigRepository;
            _choBatchControlRecordRepository = choBatchControlRecordRepository;
            // Sets the source used by L(...), so the error messages below resolve against the
            // "Cho" localization source that ChoApplicationModule registers.
            LocalizationSourceName = "Cho";
        }

        public async Task<CheckOneSuscriptionAlertDto> GetAlertBatchEvaluationSuscription(int tenantId, long? controlId = null)
        {
            int peopleToProcess = 0;
            CheckOneSuscriptionAlertDto ret = new CheckOneSuscriptionAlertDto();

            // With a batch control id, the pending count comes from the repository, using that
            // control's segment name and modified-only option. Without an id, a single query is
            // assumed.
            if (controlId.HasValue)
            {
                var batchControl = await _choBatchControlConfigRepository.FirstOrDefaultAsync(x => x.Id == controlId && x.TenantId == tenantId);
                peopleToProcess = await _checkOneRepository.CountToProcess(tenantId, batchControl.SegmentName, batchControl.SearchModifiedPeopleOnly);
            }
            else
            {
                peopleToProcess = 1;
            }

            var timeNow = Clock.Now;
            // The month window is half-open: it runs from midnight on the first of the current
            // month up to, but not including, the first of the next month. A record created
            // exactly at the boundary is therefore counted in only one month.
            DateTime startDate = new DateTime(timeNow.Year, timeNow.Month, 1);
            DateTime endDate = startDate.AddMonths(1);
            var CountCheckOne = await _checkOneRepository.CountAsync(x => x.TenantId == tenantId && x.CreatedAt >= startDate && x.CreatedAt < endDate);
            // Queries already used are the CheckOne records created this month plus the
            // TotalPeople of the tenant's batch control records in the Completed state.
            CountCheckOne += _choBatchControlRecordRepository.GetAll()
                .Where(a => a.State == Peltafen.Compliance.Agent.ProcessState.Completed && a.TenantId == tenantId)
                .Sum(a => a.TotalPeople);

            var maximumMonthQueriesCount = _tenantManager.GetFeatureValues(tenantId).Where(t => t.Name == "Cho.MaximumMonthQueriesCount").FirstOrDefault();

            int maximumMonthQueries = 0;
            // If the feature value is not a valid integer, the evaluation stops with a localized
            // error instead of treating the limit as zero.
            if (!int.TryParse(maximumMonthQueriesCount.Value, out maximumMonthQueries))
            {
                throw new UserFriendlyException(L("Cho.Reporting.MaximumMonthQueriesCountNotSetted"));
            }

            var suscriptionOverflowMethodSelected = _tenantManager.GetFeatureValues(tenantId)
                 .Where(t => t.Name == "Cho.SuscriptionOverflowMethodSelected").FirstOrDefault();

            if(suscriptionOverflowMethodSelected is null)
            {
                throw new UserFriendlyException(L("Cho.Reporting.SuscrOverflowMethNotSetted"));
            }

            // A limit of zero or less turns the check off, so no flag and no StopProcess are set.
            // With a limit of 100, 100 used sets MaximoSuperado. With 95 used and 10 pending, 105
            // > 100 sets MaximoPorSuperar.
            if (maximumMonthQueries > 0)
            {
                if (CountCheckOne >= maximumMonthQueries)
                {
                    ret.MaximoSuperado = true;
                }
                else if ((CountCheckOne + peopleToProcess) > maximumMonthQueries)
                {
                    ret.MaximoPorSuperar = true;
                }

                if (ret.MaximoPorSuperar || ret.MaximoSuperado)
                {
                    // Only the alert method lets processing continue; any other selected value
                    // sets StopProcess once the limit is reached or would be passed.
                    ret.StopProcess = suscriptionOverflowMethodSelected.Value == "Cho.AlertSuscriptionOverflow" ? false : true;
                }
            }

            ret.PeopleToProcess = peopleToProcess;
            ret.ConsulasTope = maximumMonthQueries;
            ret.CantConsultas = CountCheckOne;

            return ret;
        }
    }
}
