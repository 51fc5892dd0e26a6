/*
 * ABP module that depends on ComplianceCoreSharedModule and, at initialization, registers this
 * assembly's classes in the IoC container by convention.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.LdiModule
{
    [DependsOn(typeof(ComplianceCoreSharedModule))]
    public class LdiApplicationSharedModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(LdiApplicationSharedModule).GetAssembly());
        }
    }
}
