/*
 * An ABP module that starts after the two core modules named in DependsOn and, in Initialize,
 * registers this assembly's classes with the IoC container by convention.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;
using Peltafen.Compliance;

namespace Peltafen.Compliance
{
    [DependsOn(typeof(ComplianceCoreSharedModule), typeof(ComplianceCoreModule))]
    public class ComplianceApplicationSharedModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ComplianceApplicationSharedModule).GetAssembly());
        }
    }
}
