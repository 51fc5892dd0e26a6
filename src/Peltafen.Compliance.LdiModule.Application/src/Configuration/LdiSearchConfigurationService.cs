using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Runtime.Session;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.LdiModule.Configuration
{
    /// <summary>
    /// What a search configuration is resolved for.
    /// </summary>
    public enum SearchMode
    {
        /// <summary>
        /// The Ldi sources search (the watch lists), counted as evaluations from the API.
        /// </summary>
        Ldi = 1
    }

    /// <summary>
    /// A search configuration of the current tenant, and whether an evaluation may run under it now.
    /// </summary>
    public class ResolvedSearchConfigurationDto : SearchConfigurationDto
    {
        /// <summary>
        /// False when no configuration was found, or the tenant's monthly evaluation limit (with
        /// the action CancelEvaluationOnLimit) is reached.
        /// </summary>
        public bool CanEvaluate { get; set; }
    }

    /// <summary>
    /// Resolves the search configuration the Ldi API's Evaluate runs under, for the session's tenant.
    /// </summary>
    public class LdiSearchConfigurationService : DomainService
    {
        private readonly IRepository<SearchConfiguration, long> _searchConfigurationRepo;
        private readonly IRepository<Evaluation, long> _evaluationRepo;
        private readonly IFeatureChecker _featureChecker;

        public LdiSearchConfigurationService(
            IRepository<SearchConfiguration, long> searchConfigurationRepo,
            IRepository<Evaluation, long> evaluationRepo,
            IFeatureChecker featureChecker)
        {
            _searchConfigurationRepo = searchConfigurationRepo;
            _evaluationRepo = evaluationRepo;
            _featureChecker = featureChecker;
        }

        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        /// <summary>
        /// The configuration named <paramref name="theSearchConfiguration"/>, or the tenant's default
        /// one when no name is given. The user, when given, is the one whose tenant is used; else the
        /// session's.
        /// </summary>
        public async Task<ResolvedSearchConfigurationDto> ResolveConfiguration(
            User user,
            string entityTypes,
            string theSearchConfiguration,
            string subscriptionLevels,
            SearchMode searchMode)
        {
            var tenantId = user?.TenantId ?? AbpSession.GetTenantId();
            var resolved = new ResolvedSearchConfigurationDto();

            var entity = await _searchConfigurationRepo.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId)
                .Where(x => theSearchConfiguration != null && theSearchConfiguration != "" ? x.Name == theSearchConfiguration : x.IsDefault)
                .FirstOrDefaultAsync();
            if (entity == null)
            {
                return resolved;
            }

            ObjectMapper.Map(entity, (SearchConfigurationDto) resolved);
            resolved.CanEvaluate = !await IsMonthlyLimitReachedAsync(tenantId);

            return resolved;
        }

        /// <summary>
        /// As EvaluateV1Async/EvaluateV2Async: a limit of zero or less (or not numeric) is no limit,
        /// and only the action CancelEvaluationOnLimit stops evaluations; every evaluation from the
        /// API counts.
        /// </summary>
        private async Task<bool> IsMonthlyLimitReachedAsync(int tenantId)
        {
            var maxEvaluations = await _featureChecker.GetValueAsync(tenantId, "Ldi.Limits.MaxMonthlyEvaluationsLimit");
            if (!int.TryParse(maxEvaluations, out var limit) || limit <= 0)
            {
                return false;
            }

            var action = await _featureChecker.GetValueAsync(tenantId, "Ldi.Limits.MaxMonthlyEvaluationsAction");
            if (!"CancelEvaluationOnLimit".Equals(action))
            {
                return false;
            }

            var from = new DateTime(Clock.Now.Year, Clock.Now.Month, 1);
            var to = from.AddMonths(1).AddSeconds(-1);
            var evaluationsCount = await _evaluationRepo.GetAll()
                .CountAsync(x => x.CreatedOnUtc >= from &&
                                 x.CreatedOnUtc <= to &&
                                 x.ServiceKind == LdiServiceKind.EvaluationFromApi &&
                                 x.TenantId == tenantId);

            return evaluationsCount >= limit;
        }
    }
}
