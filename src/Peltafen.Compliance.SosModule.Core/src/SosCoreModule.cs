using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// The Sos module's domain layer (its entities); the shared compliance module is initialized
    /// before it.
    /// </summary>
    [DependsOn(typeof(ComplianceCoreSharedModule))]
    public class SosCoreModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(SosCoreModule).GetAssembly());
        }
    }
}
