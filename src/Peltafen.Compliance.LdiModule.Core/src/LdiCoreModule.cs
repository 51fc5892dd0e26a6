/*
 * Registers the classes in this assembly with the ABP container by convention, after
 * ComplianceCoreSharedModule, which this module depends on, has started.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.LdiModule;

[DependsOn(
	typeof(ComplianceCoreSharedModule)
)]
public class LdiCoreModule : AbpModule
{
	public override void Initialize()
	{
		this.IocManager.RegisterAssemblyByConvention(typeof(LdiCoreModule).GetAssembly());
	}
}
