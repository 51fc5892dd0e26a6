using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.Ro
{
    /// <summary>
    /// Core module of the RO (operational risk) module: holds its entities.
    /// </summary>
    [DependsOn(typeof(ComplianceCoreSharedModule))]
    public class RoCoreModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(RoCoreModule).GetAssembly());
        }
    }
}
