/*
 * ABP module for this assembly. It initializes after ComplianceCoreSharedModule and registers the
 * assembly's classes that follow ABP's registration conventions with the IoC container.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;
using Peltafen.Compliance.RoModule;

namespace Peltafen.Compliance.RoModule
{
    [DependsOn(typeof(ComplianceCoreSharedModule))]
    public class RoApplicationSharedModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(RoApplicationSharedModule).GetAssembly());
        }
    }
}
