/*
 * ABP module that, on Initialize, registers this assembly's conventional types with the dependency
 * injection container.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance
{
    public class ComplianceCoreSharedModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ComplianceCoreSharedModule).GetAssembly());
        }
    }
}
