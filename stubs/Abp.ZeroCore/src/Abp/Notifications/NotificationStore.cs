// Stand-in for the Abp.ZeroCore package (not served here): the notification store on the program's
// database context (the notification entities of the ABP package: NotificationInfo,
// TenantNotificationInfo, UserNotificationInfo, NotificationSubscriptionInfo).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;

namespace Abp.Notifications
{
    public class NotificationStore : INotificationStore, ITransientDependency
    {
        private readonly IRepository<NotificationInfo, Guid> _notificationRepository;
        private readonly IRepository<TenantNotificationInfo, Guid> _tenantNotificationRepository;
        private readonly IRepository<UserNotificationInfo, Guid> _userNotificationRepository;
        private readonly IRepository<NotificationSubscriptionInfo, Guid> _notificationSubscriptionRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public NotificationStore(
            IRepository<NotificationInfo, Guid> notificationRepository,
            IRepository<TenantNotificationInfo, Guid> tenantNotificationRepository,
            IRepository<UserNotificationInfo, Guid> userNotificationRepository,
            IRepository<NotificationSubscriptionInfo, Guid> notificationSubscriptionRepository,
            IUnitOfWorkManager unitOfWorkManager)
        {
            _notificationRepository = notificationRepository;
            _tenantNotificationRepository = tenantNotificationRepository;
            _userNotificationRepository = userNotificationRepository;
            _notificationSubscriptionRepository = notificationSubscriptionRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public Task InsertSubscriptionAsync(NotificationSubscriptionInfo subscription) => InTenant(subscription.TenantId, () => _notificationSubscriptionRepository.InsertAsync(subscription));

        public void InsertSubscription(NotificationSubscriptionInfo subscription) => InsertSubscriptionAsync(subscription).GetAwaiter().GetResult();

        public Task DeleteSubscriptionAsync(UserIdentifier user, string notificationName, string entityTypeName, string entityId) =>
            InTenant(user.TenantId, () => _notificationSubscriptionRepository.DeleteAsync(s =>
                s.UserId == user.UserId && s.NotificationName == notificationName && s.EntityTypeName == entityTypeName && s.EntityId == entityId));

        public void DeleteSubscription(UserIdentifier user, string notificationName, string entityTypeName, string entityId) =>
            DeleteSubscriptionAsync(user, notificationName, entityTypeName, entityId).GetAwaiter().GetResult();

        public Task InsertNotificationAsync(NotificationInfo notification) => InTenant(null, () => _notificationRepository.InsertAsync(notification));

        public void InsertNotification(NotificationInfo notification) => InsertNotificationAsync(notification).GetAwaiter().GetResult();

        public Task<NotificationInfo> GetNotificationOrNullAsync(Guid notificationId) => InTenant(null, () => _notificationRepository.FirstOrDefaultAsync(notificationId));

        public NotificationInfo GetNotificationOrNull(Guid notificationId) => GetNotificationOrNullAsync(notificationId).GetAwaiter().GetResult();

        public Task InsertUserNotificationAsync(UserNotificationInfo userNotification) => InTenant(userNotification.TenantId, () => _userNotificationRepository.InsertAsync(userNotification));

        public void InsertUserNotification(UserNotificationInfo userNotification) => InsertUserNotificationAsync(userNotification).GetAwaiter().GetResult();

        /// <summary>
        /// This stub searches only the host's subscriptions, because it sets the unit of work to
        /// tenant null and leaves ABP's tenant filter on. ABP's own store turns that filter off and
        /// returns the matching subscriptions of every tenant.
        /// </summary>
        public Task<List<NotificationSubscriptionInfo>> GetSubscriptionsAsync(string notificationName, string entityTypeName, string entityId, string targetNotifiers) =>
            InTenant(null, () => Task.FromResult(QuerySubscriptions(notificationName, entityTypeName, entityId, targetNotifiers).ToList()));

        public List<NotificationSubscriptionInfo> GetSubscriptions(string notificationName, string entityTypeName, string entityId, string targetNotifiers) =>
            GetSubscriptionsAsync(notificationName, entityTypeName, entityId, targetNotifiers).GetAwaiter().GetResult();

        public async Task<List<NotificationSubscriptionInfo>> GetSubscriptionsAsync(int?[] tenantIds, string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            var result = new List<NotificationSubscriptionInfo>();

            foreach (var tenantId in tenantIds)
            {
                result.AddRange(await InTenant(tenantId, () => Task.FromResult(QuerySubscriptions(notificationName, entityTypeName, entityId, targetNotifiers).ToList())));
            }

            return result;
        }

        public List<NotificationSubscriptionInfo> GetSubscriptions(int?[] tenantIds, string notificationName, string entityTypeName, string entityId, string targetNotifiers) =>
            GetSubscriptionsAsync(tenantIds, notificationName, entityTypeName, entityId, targetNotifiers).GetAwaiter().GetResult();

        public Task<List<NotificationSubscriptionInfo>> GetSubscriptionsAsync(UserIdentifier user) =>
            InTenant(user.TenantId, () => Task.FromResult(_notificationSubscriptionRepository.GetAll().Where(s => s.UserId == user.UserId).ToList()));

        public List<NotificationSubscriptionInfo> GetSubscriptions(UserIdentifier user) => GetSubscriptionsAsync(user).GetAwaiter().GetResult();

        public Task<bool> IsSubscribedAsync(UserIdentifier user, string notificationName, string entityTypeName, string entityId, string targetNotifiers) =>
            InTenant(user.TenantId, () => Task.FromResult(QuerySubscriptions(notificationName, entityTypeName, entityId, targetNotifiers).Any(s => s.UserId == user.UserId)));

        public bool IsSubscribed(UserIdentifier user, string notificationName, string entityTypeName, string entityId, string targetNotifiers) =>
            IsSubscribedAsync(user, notificationName, entityTypeName, entityId, targetNotifiers).GetAwaiter().GetResult();

        /// <summary>
        /// The notifications the user published: the ones still waiting to be distributed and the
        /// distributed ones, newest first.
        /// </summary>
        public Task<List<GetNotificationsCreatedByUserOutput>> GetNotificationsPublishedByUserAsync(UserIdentifier user, string notificationName, DateTime? startDate, DateTime? endDate) =>
            InTenant(user.TenantId, () =>
            {
                var waiting = _notificationRepository.GetAll()
                    .Where(n => n.CreatorUserId == user.UserId && n.NotificationName == notificationName)
                    .WhereIf(startDate.HasValue, n => n.CreationTime >= startDate.Value)
                    .WhereIf(endDate.HasValue, n => n.CreationTime <= endDate.Value)
                    .ToList()
                    .Select(n => new GetNotificationsCreatedByUserOutput { NotificationName = n.NotificationName, Data = n.Data, DataTypeName = n.DataTypeName, Severity = n.Severity, IsPublished = false, CreationTime = n.CreationTime });

                var published = _tenantNotificationRepository.GetAll()
                    .Where(n => n.CreatorUserId == user.UserId && n.NotificationName == notificationName)
                    .WhereIf(startDate.HasValue, n => n.CreationTime >= startDate.Value)
                    .WhereIf(endDate.HasValue, n => n.CreationTime <= endDate.Value)
                    .ToList()
                    .Select(n => new GetNotificationsCreatedByUserOutput { NotificationName = n.NotificationName, Data = n.Data, DataTypeName = n.DataTypeName, Severity = n.Severity, IsPublished = true, CreationTime = n.CreationTime });

                return Task.FromResult(waiting.Concat(published).OrderByDescending(n => n.CreationTime).ToList());
            });

        public Task UpdateUserNotificationStateAsync(int? tenantId, Guid userNotificationId, UserNotificationState state) =>
            InTenant(tenantId, async () =>
            {
                var userNotification = await _userNotificationRepository.FirstOrDefaultAsync(userNotificationId);
                if (userNotification != null)
                {
                    userNotification.State = state;
                }
            });

        public void UpdateUserNotificationState(int? tenantId, Guid userNotificationId, UserNotificationState state) =>
            UpdateUserNotificationStateAsync(tenantId, userNotificationId, state).GetAwaiter().GetResult();

        public Task UpdateAllUserNotificationStatesAsync(UserIdentifier user, UserNotificationState state) =>
            InTenant(user.TenantId, () =>
            {
                foreach (var userNotification in _userNotificationRepository.GetAll().Where(n => n.UserId == user.UserId).ToList())
                {
                    userNotification.State = state;
                }

                return Task.CompletedTask;
            });

        public void UpdateAllUserNotificationStates(UserIdentifier user, UserNotificationState state) => UpdateAllUserNotificationStatesAsync(user, state).GetAwaiter().GetResult();

        public Task DeleteUserNotificationAsync(int? tenantId, Guid userNotificationId) => InTenant(tenantId, () => _userNotificationRepository.DeleteAsync(userNotificationId));

        public void DeleteUserNotification(int? tenantId, Guid userNotificationId) => DeleteUserNotificationAsync(tenantId, userNotificationId).GetAwaiter().GetResult();

        public Task DeleteAllUserNotificationsAsync(UserIdentifier user, UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null) =>
            InTenant(user.TenantId, () => _userNotificationRepository.DeleteAsync(n =>
                n.UserId == user.UserId &&
                (!state.HasValue || n.State == state.Value) &&
                (!startDate.HasValue || n.CreationTime >= startDate.Value) &&
                (!endDate.HasValue || n.CreationTime <= endDate.Value)));

        public void DeleteAllUserNotifications(UserIdentifier user, UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null) =>
            DeleteAllUserNotificationsAsync(user, state, startDate, endDate).GetAwaiter().GetResult();

        /// <summary>
        /// The user's notifications, newest first, each with the tenant notification it shows.
        /// </summary>
        public Task<List<UserNotificationInfoWithNotificationInfo>> GetUserNotificationsWithNotificationsAsync(UserIdentifier user, UserNotificationState? state = null, int skipCount = 0, int maxResultCount = int.MaxValue, DateTime? startDate = null, DateTime? endDate = null) =>
            InTenant(user.TenantId, () => Task.FromResult(
                (from userNotification in QueryUserNotifications(user, state, startDate, endDate)
                 join tenantNotification in _tenantNotificationRepository.GetAll() on userNotification.TenantNotificationId equals tenantNotification.Id
                 orderby tenantNotification.CreationTime descending
                 select new { userNotification, tenantNotification })
                .PageBy(skipCount, maxResultCount)
                .ToList()
                .Select(x => new UserNotificationInfoWithNotificationInfo(x.userNotification, x.tenantNotification))
                .ToList()));

        public List<UserNotificationInfoWithNotificationInfo> GetUserNotificationsWithNotifications(UserIdentifier user, UserNotificationState? state = null, int skipCount = 0, int maxResultCount = int.MaxValue, DateTime? startDate = null, DateTime? endDate = null) =>
            GetUserNotificationsWithNotificationsAsync(user, state, skipCount, maxResultCount, startDate, endDate).GetAwaiter().GetResult();

        public Task<int> GetUserNotificationCountAsync(UserIdentifier user, UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null) =>
            InTenant(user.TenantId, () => Task.FromResult(QueryUserNotifications(user, state, startDate, endDate).Count()));

        public int GetUserNotificationCount(UserIdentifier user, UserNotificationState? state = null, DateTime? startDate = null, DateTime? endDate = null) =>
            GetUserNotificationCountAsync(user, state, startDate, endDate).GetAwaiter().GetResult();

        public Task<UserNotificationInfoWithNotificationInfo> GetUserNotificationWithNotificationOrNullAsync(int? tenantId, Guid userNotificationId) =>
            InTenant(tenantId, () => Task.FromResult(
                (from userNotification in _userNotificationRepository.GetAll()
                 join tenantNotification in _tenantNotificationRepository.GetAll() on userNotification.TenantNotificationId equals tenantNotification.Id
                 where userNotification.Id == userNotificationId
                 select new { userNotification, tenantNotification })
                .ToList()
                .Select(x => new UserNotificationInfoWithNotificationInfo(x.userNotification, x.tenantNotification))
                .FirstOrDefault()));

        public UserNotificationInfoWithNotificationInfo GetUserNotificationWithNotificationOrNull(int? tenantId, Guid userNotificationId) =>
            GetUserNotificationWithNotificationOrNullAsync(tenantId, userNotificationId).GetAwaiter().GetResult();

        public Task InsertTenantNotificationAsync(TenantNotificationInfo tenantNotification) => InTenant(tenantNotification.TenantId, () => _tenantNotificationRepository.InsertAsync(tenantNotification));

        public void InsertTenantNotification(TenantNotificationInfo tenantNotification) => InsertTenantNotificationAsync(tenantNotification).GetAwaiter().GetResult();

        public Task DeleteNotificationAsync(NotificationInfo notification) => InTenant(null, () => _notificationRepository.DeleteAsync(notification));

        public void DeleteNotification(NotificationInfo notification) => DeleteNotificationAsync(notification).GetAwaiter().GetResult();

        private IQueryable<NotificationSubscriptionInfo> QuerySubscriptions(string notificationName, string entityTypeName, string entityId, string targetNotifiers)
        {
            return _notificationSubscriptionRepository.GetAll()
                .Where(s => s.NotificationName == notificationName && s.EntityTypeName == entityTypeName && s.EntityId == entityId)
                .WhereIf(!string.IsNullOrWhiteSpace(targetNotifiers), s => s.TargetNotifiers == null || s.TargetNotifiers.Contains(targetNotifiers));
        }

        private IQueryable<UserNotificationInfo> QueryUserNotifications(UserIdentifier user, UserNotificationState? state, DateTime? startDate, DateTime? endDate)
        {
            return _userNotificationRepository.GetAll()
                .Where(n => n.UserId == user.UserId)
                .WhereIf(state.HasValue, n => n.State == state.Value)
                .WhereIf(startDate.HasValue, n => n.CreationTime >= startDate.Value)
                .WhereIf(endDate.HasValue, n => n.CreationTime <= endDate.Value);
        }

        /// <summary>
        /// Runs the work in a unit of work of its own on the given tenant (null: the host) and
        /// saves it.
        /// </summary>
        private async Task InTenant(int? tenantId, Func<Task> work)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                await work();
                await uow.CompleteAsync();
            }
        }

        private async Task<T> InTenant<T>(int? tenantId, Func<Task<T>> work)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var result = await work();
                await uow.CompleteAsync();
                return result;
            }
        }
    }
}
