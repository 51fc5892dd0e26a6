using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.GddApplication.GddShared
{
    /// <summary>
    /// Shared module of the Gdd module: holds its service interfaces and DTOs.
    /// </summary>
    [DependsOn(typeof(ComplianceCoreSharedModule))]
    public class GddApplicationSharedModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(GddApplicationSharedModule).GetAssembly());
        }
    }
}
