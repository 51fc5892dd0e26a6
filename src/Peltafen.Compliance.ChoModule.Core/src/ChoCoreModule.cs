/*
 * Registers this ABP module so that it initializes after ComplianceCoreSharedModule, and adds the
 * assembly's classes that ABP's conventions pick up to the IoC container.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;
using Peltafen.Compliance.ChoModule;

namespace Peltafen.Compliance.ChoModule
{
    [DependsOn(typeof(ComplianceCoreSharedModule))]
    public class ChoCoreModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ChoCoreModule).GetAssembly());
        }
    }
}
