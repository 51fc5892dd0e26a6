/*
 * Declares the ABP module for these shared types, initialized after ComplianceCoreSharedModule. It
 * registers this assembly's classes in the IoC container by ABP's conventions.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.SosModule
{
    [DependsOn(typeof(ComplianceCoreSharedModule))]
    public class SosApplicationSharedModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(SosApplicationSharedModule).GetAssembly());
        }
    }
}
