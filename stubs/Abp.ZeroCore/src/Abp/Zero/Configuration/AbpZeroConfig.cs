// Stand-in for the Abp.ZeroCore package (not served here): the module's configuration, reached by Configuration.Modules.Zero().
namespace Abp.Zero.Configuration
{
    public interface IAbpZeroConfig
    {
        IRoleManagementConfig RoleManagement { get; }

        IAbpZeroEntityTypes EntityTypes { get; }
    }

    public class AbpZeroConfig : IAbpZeroConfig
    {
        public IRoleManagementConfig RoleManagement { get; }

        public IAbpZeroEntityTypes EntityTypes { get; }

        public AbpZeroConfig(IRoleManagementConfig roleManagementConfig, IAbpZeroEntityTypes entityTypes)
        {
            RoleManagement = roleManagementConfig;
            EntityTypes = entityTypes;
        }
    }
}
