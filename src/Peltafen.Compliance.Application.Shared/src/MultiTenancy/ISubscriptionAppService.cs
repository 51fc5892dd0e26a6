/*
 * Switches recurring payments off or on. Neither call takes a parameter.
 */
using Abp.Application.Services;
using Abp.Dependency;
using System.Threading.Tasks;

namespace Peltafen.Compliance.MultiTenancy
{
    public interface ISubscriptionAppService : IApplicationService, ITransientDependency
    {
        Task DisableRecurringPayments();

        Task EnableRecurringPayments();
    }
}
