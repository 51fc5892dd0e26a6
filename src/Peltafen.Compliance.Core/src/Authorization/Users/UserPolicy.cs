/*
 * Domain service that refuses a new user once a tenant has reached its user limit.
 * CheckMaxUserCountAsync reads the tenant's feature value, returns at once when no limit applies,
 * and otherwise counts the tenant's users and throws a localized user-facing error.
 */
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Extensions;
using Abp.UI;

namespace Peltafen.Compliance.Authorization.Users
{
    /// <summary>
    /// The user count limit is the tenant's value of the feature "App.MaxUserCount" (0 or less:
    /// no limit).
    /// </summary>
    public class UserPolicy : DomainService, IUserPolicy
    {
        public const string MaxUserCountFeature = "App.MaxUserCount";

        private readonly IFeatureChecker _featureChecker;
        private readonly IRepository<User, long> _userRepository;

        public UserPolicy(IFeatureChecker featureChecker, IRepository<User, long> userRepository)
        {
            _featureChecker = featureChecker;
            _userRepository = userRepository;
            LocalizationSourceName = ComplianceConsts.LocalizationSourceName;
        }

        public async Task CheckMaxUserCountAsync(int tenantId)
        {
            // The feature value is read for the given tenant rather than the session's tenant,
            // then converted to an int with To<int>.
            var maxUserCount = (await _featureChecker.GetValueAsync(tenantId, MaxUserCountFeature)).To<int>();

            if (maxUserCount <= 0)
            {
                return;
            }

            // Setting the unit of work's tenant makes the repository's tenant filter count that
            // tenant's users, even when the caller runs as the host.
            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                var currentUserCount = await _userRepository.CountAsync();

                // The check guards the next user, so reaching the limit already refuses. For
                // example, with a limit of 10 and 10 existing users, an eleventh is rejected.
                if (currentUserCount >= maxUserCount)
                {
                    throw new UserFriendlyException(L("MaximumUserCount_Error_Message"), L("MaximumUserCount_Error_Detail", maxUserCount));
                }
            }
        }
    }
}
