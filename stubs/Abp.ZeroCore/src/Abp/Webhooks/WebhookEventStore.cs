// Stand-in for the Abp.ZeroCore package (not served here): the store of the webhook events, on the
// WebhookEvent repository of the program's database context.
using System;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Abp.Webhooks
{
    public class WebhookEventStore : IWebhookEventStore, ITransientDependency
    {
        private readonly IRepository<WebhookEvent, Guid> _webhookEventRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public WebhookEventStore(IRepository<WebhookEvent, Guid> webhookEventRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _webhookEventRepository = webhookEventRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public async Task<Guid> InsertAndGetIdAsync(WebhookEvent webhookEvent)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(webhookEvent.TenantId))
            {
                var id = await _webhookEventRepository.InsertAndGetIdAsync(webhookEvent);
                await uow.CompleteAsync();
                return id;
            }
        }

        public Guid InsertAndGetId(WebhookEvent webhookEvent)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(webhookEvent.TenantId))
            {
                var id = _webhookEventRepository.InsertAndGetId(webhookEvent);
                uow.Complete();
                return id;
            }
        }

        /// <summary>
        /// The event of the tenant (null: the host) with the id; throws EntityNotFoundException when
        /// there is none.
        /// </summary>
        public async Task<WebhookEvent> GetAsync(int? tenantId, Guid id)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var webhookEvent = await _webhookEventRepository.GetAsync(id);
                await uow.CompleteAsync();
                return webhookEvent;
            }
        }

        public WebhookEvent Get(int? tenantId, Guid id)
        {
            using (var uow = _unitOfWorkManager.Begin())
            using (_unitOfWorkManager.Current.SetTenantId(tenantId))
            {
                var webhookEvent = _webhookEventRepository.Get(id);
                uow.Complete();
                return webhookEvent;
            }
        }
    }
}
