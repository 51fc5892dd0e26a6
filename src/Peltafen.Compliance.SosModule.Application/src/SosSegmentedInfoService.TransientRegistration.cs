using Abp.Dependency;
using Peltafen.Compliance.Data.InfoServices;

namespace Peltafen.Compliance.SosModule;

/// <summary>
/// Registered transient through ITransientDependency, so each resolution gets a new instance.
/// </summary>
public partial class SosSegmentedInfoService : SosSegmentedInfoServiceBase, ITransientDependency
{
    
}
