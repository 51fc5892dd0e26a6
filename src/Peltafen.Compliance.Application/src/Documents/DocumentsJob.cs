/*
 * Background worker that runs once a day near 08:00 and expires published documents across all
 * tenants. Each run sets its next timer period first, then in one unit of work loads published
 * documents whose definition took effect before today, together with their document type users,
 * and marks them Expired. Documents that have publishers are remembered as Notifier entries, and
 * the changes are saved. Only afterwards are the publishers told, with the reader's full name,
 * through IAppNotifier.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Abp.Threading.BackgroundWorkers;
using Abp.Threading.Timers;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Peltafen.Compliance.Notifications;
using Abp.Authorization.Users;
using Peltafen.Compliance.Authorization.Users;
using System;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Holds what a notification needs so that sending can wait until the status changes are saved.
    /// </summary>
    internal class Notifier
    {
	    public UserIdentifier[] publishers { get; set; }
	    public UserIdentifier reader { get; set; }
	    public Document item { get; set; }

	    public Notifier(Document item, UserIdentifier[] publishers, UserIdentifier reader)
	    {
		    this.publishers = publishers;
		    this.item = item;
		    this.reader = reader;
	    }
    }

    public class DocumentsJob : AsyncPeriodicBackgroundWorkerBase, ISingletonDependency
    {
        private readonly IRepository<Document, long> _documentRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IAppNotifier _appNotifier;
        private readonly IAbpSession _abpSession;
        private readonly UserManager _userManager;

        /// <summary>
        /// Local hour of the daily run, used by SetTimerPeriod.
        /// </summary>
        private const int ScheduledHour = 8;

        public DocumentsJob(
        AbpAsyncTimer timer,
        IRepository<Document, long> documentRepository,
        IUnitOfWorkManager unitOfWorkManager,
        IAppNotifier appNotifier,
		IAbpSession abpSession,
        UserManager userManager
		) : base(timer)
        {
            _unitOfWorkManager = unitOfWorkManager;
            _documentRepository = documentRepository;
            _appNotifier = appNotifier;
            _abpSession = abpSession;
            _userManager = userManager;
            LocalizationSourceName = "Compliance";
            // Starts the timer with the delay to the next scheduled time rather than a fixed
            // interval.
            SetTimerPeriod(ScheduledHour);
        }

        [UnitOfWork]
        protected override async Task DoWorkAsync()
        {
            // The period is set again on every run because it is a one-off delay to the next
            // scheduled time.
            SetTimerPeriod(ScheduledHour);

            List<Notifier> notifiers = new List<Notifier>();

            // Lifts the tenant filter so that one run sees the documents of every tenant.
            using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                var expiredItems = _documentRepository
                    .GetAll()
                    .Include(d => d.DocumentDefinition)
                    .ThenInclude(t => t.DocumentType)
                    .ThenInclude(t => t.Users)
                    .Where(w => w.Status == DocumentStatus.Published && w.DocumentDefinition.EffectiveDate < DateTime.Today); //caso seja definido data futura para entrar em vigor, não alterar o status

                if (expiredItems != null)
                {
                    foreach (var item in expiredItems)
                    {
	                    // Publishers are users of the document type with Publish permission,
	                    // identified in the definition's tenant.
	                    var publishers = item.DocumentDefinition.DocumentType.Users.Where(x => x.UserDocumentTypePermission == UserDocumentTypePermission.Publish).Select(r=> new UserIdentifier(item.DocumentDefinition.TenantId, r.UserId)).ToArray();

	                    if (publishers is not null)
		                    if (publishers.Any())
			                    notifiers.Add(new Notifier(item, publishers, new UserIdentifier(item.TenantId, item.UserId)));

	                    // Set for each matching document, whether it has publishers or not.
	                    item.Status = DocumentStatus.Expired;
                    }
                    CurrentUnitOfWork.SaveChanges();
                }
            }

            // Runs after SaveChanges and outside the filter scope, still within the method's unit
            // of work.
            foreach (var n in notifiers)
            {
	            // A missing user or a null FullName is replaced by the localized "InvalidUser" text.
	            var reader = _userManager.GetUserOrNull(n.reader)?.FullName ?? L("InvalidUser");

                await _appNotifier.DocumentExpiredAsync(n.item, n.publishers, reader);
            }
        }

        /// <summary>
        /// Computes the delay in milliseconds: at 14:30 the target is tomorrow 08:00, giving
        /// 63,000,000; at 07:00 the target is today 08:10, giving 4,200,000. The delay stays under
        /// one day, so the int cast fits.
        /// </summary>
        private void SetTimerPeriod(int scheduledHour)
        {
            DateTime now = DateTime.Now;

            if (now.Hour >= scheduledHour)
            {
                DateTime tomorrowScheduledTime = new DateTime(now.Year, now.Month, now.Day, scheduledHour, 0, 0).AddDays(1);
                Timer.Period = (int)(tomorrowScheduledTime - DateTime.Now).TotalMilliseconds;
            }
            else
            {
                DateTime todayScheduledTime = new DateTime(now.Year, now.Month, now.Day, scheduledHour, 10, 0);
                Timer.Period = (int)(todayScheduledTime - DateTime.Now).TotalMilliseconds;
            }
        }
    }
}
