using System.Threading.Tasks;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Workflows.Processes;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// What the process inbox (GetAllProcessInstanceInboxTasks) reads with: the participant check
    /// and a database context of its own for each tenant it lists.
    /// </summary>
    public partial class WorkflowApplicationService
    {
        public ProcessParticipantPermission ProcessParticipantPermission { get; set; }

        public IConnectionStringResolver ConnectionStringResolver { get; set; }

        public RoleManager RoleManager { get; set; }

        private ProcessParticipantPermission _processParticipantPermission => ProcessParticipantPermission;

        /// <summary>
        /// A new context on the tenant's database; the caller disposes it. Its tenant filter follows
        /// the current unit of work.
        /// </summary>
        private Task<DbContext> GetCurrentDbContext(int tenantId)
        {
            var args = new ConnectionStringResolveArgs(MultiTenancySides.Tenant);
            args["TenantId"] = tenantId;
            var builder = new DbContextOptionsBuilder<ComplianceDbContext>();
            ComplianceDbContextConfigurer.Configure(builder, ConnectionStringResolver.GetNameOrConnectionString(args));
            DbContext context = IocManager.Instance.Resolve<ComplianceDbContext>(new { options = builder.Options });
            return Task.FromResult(context);
        }
    }
}
