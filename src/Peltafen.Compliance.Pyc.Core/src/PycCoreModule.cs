using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.Pyc.Core
{
    /// <summary>
    /// Core module of the Pyc module: holds its entities.
    /// </summary>
    [DependsOn(typeof(ComplianceCoreSharedModule))]
    public class PycCoreModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(PycCoreModule).GetAssembly());
        }
    }
}
