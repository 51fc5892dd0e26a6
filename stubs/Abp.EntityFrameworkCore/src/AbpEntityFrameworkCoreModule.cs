// Stand-in for the Abp.EntityFrameworkCore package (not served here): the module that puts EF Core
// under ABP (unit of work, DbContext provider, DbContexts and their repositories).
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore.Configuration;
using Abp.EntityFrameworkCore.Uow;
using Abp.Modules;
using Castle.MicroKernel.Registration;

namespace Abp.EntityFrameworkCore
{
    [DependsOn(typeof(AbpKernelModule))]
    public class AbpEntityFrameworkCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            IocManager.AddConventionalRegistrar(new EfCoreDbContextConventionalRegistrar());
            IocManager.Register<IAbpEfCoreConfiguration, AbpEfCoreConfiguration>();
        }

        public override void Initialize()
        {
            IocManager.IocContainer.Register(
                Component.For<IUnitOfWork, EfCoreUnitOfWork>()
                    .ImplementedBy<EfCoreUnitOfWork>()
                    .Named(typeof(EfCoreUnitOfWork).FullName)
                    .LifestyleTransient()
                    .IsDefault(),
                Component.For(typeof(IDbContextProvider<>))
                    .ImplementedBy(typeof(UnitOfWorkDbContextProvider<>))
                    .LifestyleTransient());
        }
    }
}
