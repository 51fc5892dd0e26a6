/*
 * ABP module for this assembly that starts only after ComplianceCoreSharedModule and then
 * registers the assembly's conventional dependencies with the IoC container.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;
using Peltafen.Compliance.ChoModule;

namespace Peltafen.Compliance.ChoModule
{
    [DependsOn(typeof(ComplianceCoreSharedModule))]
    public class ChoApplicationSharedModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ChoApplicationSharedModule).GetAssembly());
        }
    }
}
