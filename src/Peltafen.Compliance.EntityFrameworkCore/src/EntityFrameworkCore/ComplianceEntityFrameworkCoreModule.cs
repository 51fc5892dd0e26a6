using System;
using Abp.EntityFrameworkCore;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.ChoModule;
using Peltafen.Compliance.LdiModule;
using Peltafen.Compliance.Pyc.Core;
using Peltafen.Compliance.Ro;
using Peltafen.Compliance.SosModule;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    [DependsOn(
        typeof(ComplianceCoreModule),
        typeof(AbpEntityFrameworkCoreModule),
        typeof(LdiCoreModule),
        typeof(ChoCoreModule),
        typeof(SosCoreModule),
        typeof(RoCoreModule),
        typeof(PycCoreModule))]
    public class ComplianceEntityFrameworkCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            // The entities keep local times, as they did on SQL Server.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            Configuration.Modules.AbpEfCore().AddDbContext<ComplianceDbContext>(options =>
                options.DbContextOptions.UseNpgsql(options.ConnectionString));
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ComplianceEntityFrameworkCoreModule).GetAssembly());
        }

        /// <summary>
        /// Makes the context detect the changes of the entities it tracks when it saves, until the
        /// returned scope is disposed (the context's own setting comes back then).
        /// </summary>
        public static IDisposable EnsureAutoSaveChanges(DbContext context)
        {
            var detectChanges = context.ChangeTracker.AutoDetectChangesEnabled;
            context.ChangeTracker.AutoDetectChangesEnabled = true;
            return new Abp.DisposeAction(() => context.ChangeTracker.AutoDetectChangesEnabled = detectChanges);
        }
    }
}
