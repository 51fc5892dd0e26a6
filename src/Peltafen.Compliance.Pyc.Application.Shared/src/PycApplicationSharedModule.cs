using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.Pyc.Application.Shared
{
    /// <summary>
    /// Shared module of the Pyc module: holds its service interface and DTOs.
    /// </summary>
    [DependsOn(typeof(ComplianceCoreSharedModule))]
    public class PycApplicationSharedModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(PycApplicationSharedModule).GetAssembly());
        }
    }
}
