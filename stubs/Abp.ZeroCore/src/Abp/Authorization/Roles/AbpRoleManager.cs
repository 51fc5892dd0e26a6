// Stand-in for the Abp.ZeroCore package (not served here): the role manager: ASP.NET Core Identity's RoleManager plus static roles, permission
// grants and organization unit membership, all through Abp repositories.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization.Users;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq;
using Abp.MultiTenancy;
using Abp.Organizations;
using Abp.Zero.Configuration;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace Abp.Authorization.Roles
{
    public class AbpRoleManager<TRole, TUser> : RoleManager<TRole>
        where TRole : AbpRole<TUser>, new()
        where TUser : AbpUser<TUser>
    {
        protected IPermissionManager PermissionManager { get; }

        protected IRoleManagementConfig RoleManagementConfig { get; }

        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        protected IRepository<RolePermissionSetting, long> RolePermissionSettingRepository { get; }

        protected IRepository<OrganizationUnit, long> OrganizationUnitRepository { get; }

        protected IRepository<OrganizationUnitRole, long> OrganizationUnitRoleRepository { get; }

        public IAsyncQueryableExecuter AsyncQueryableExecuter { get; set; }

        public AbpRoleManager(
            AbpRoleStore<TRole, TUser> store,
            IEnumerable<IRoleValidator<TRole>> roleValidators,
            ILookupNormalizer keyNormalizer,
            IdentityErrorDescriber errors,
            ILogger<RoleManager<TRole>> logger,
            IPermissionManager permissionManager,
            IRoleManagementConfig roleManagementConfig,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<RolePermissionSetting, long> rolePermissionSettingRepository,
            IRepository<OrganizationUnit, long> organizationUnitRepository,
            IRepository<OrganizationUnitRole, long> organizationUnitRoleRepository)
            : base(store, roleValidators, keyNormalizer, errors, logger)
        {
            PermissionManager = permissionManager;
            RoleManagementConfig = roleManagementConfig;
            UnitOfWorkManager = unitOfWorkManager;
            RolePermissionSettingRepository = rolePermissionSettingRepository;
            OrganizationUnitRepository = organizationUnitRepository;
            OrganizationUnitRoleRepository = organizationUnitRoleRepository;
            AsyncQueryableExecuter = NullAsyncQueryableExecuter.Instance;
        }

        /// <summary>
        /// Creates the static roles of the tenant side (IAbpZeroConfig.RoleManagement.StaticRoles)
        /// that the tenant doesn't have yet.
        /// </summary>
        public virtual async Task<IdentityResult> CreateStaticRoles(int tenantId)
        {
            using (UnitOfWorkManager.Current.SetTenantId(tenantId))
            {
                foreach (var definition in RoleManagementConfig.StaticRoles.Where(r => r.Side == MultiTenancySides.Tenant))
                {
                    // Roles that already exist are skipped; the real CreateStaticRoles does not
                    // look for existing roles before calling CreateAsync.
                    if (await FindByNameAsync(definition.RoleName) != null)
                    {
                        continue;
                    }

                    var role = new TRole
                    {
                        TenantId = tenantId,
                        Name = definition.RoleName,
                        DisplayName = definition.RoleName,
                        IsStatic = true
                    };

                    var result = await CreateAsync(role);
                    if (!result.Succeeded)
                    {
                        return result;
                    }
                }
            }

            return IdentityResult.Success;
        }

        /// <summary>Grants the role every permission defined for its side (host or tenant).</summary>
        public virtual Task GrantAllPermissionsAsync(TRole role)
        {
            var side = role.TenantId.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;
            return SetGrantedPermissionsAsync(role, PermissionManager.GetAllPermissions(side));
        }

        /// <summary>
        /// Leaves the role granted exactly the given permissions: a setting is stored only where the
        /// wanted state differs from the role's default (granted for static admin roles, else not).
        /// </summary>
        public virtual async Task SetGrantedPermissionsAsync(TRole role, IEnumerable<Permission> permissions)
        {
            var wanted = new HashSet<string>(permissions.Select(p => p.Name));
            var byDefault = GrantsAllPermissionsByDefault(role);
            var settings = await RolePermissionSettingRepository.GetAllListAsync(s => s.RoleId == role.Id);

            foreach (var permission in PermissionManager.GetAllPermissions(false))
            {
                var isGranted = wanted.Contains(permission.Name);
                var setting = settings.FirstOrDefault(s => s.Name == permission.Name);

                if (isGranted == byDefault)
                {
                    if (setting != null)
                    {
                        await RolePermissionSettingRepository.DeleteAsync(setting);
                    }
                }
                else if (setting == null)
                {
                    await RolePermissionSettingRepository.InsertAsync(new RolePermissionSetting
                    {
                        TenantId = role.TenantId,
                        RoleId = role.Id,
                        Name = permission.Name,
                        IsGranted = isGranted
                    });
                }
                else if (setting.IsGranted != isGranted)
                {
                    setting.IsGranted = isGranted;
                    await RolePermissionSettingRepository.UpdateAsync(setting);
                }
            }

            await UnitOfWorkManager.Current.SaveChangesAsync();
        }

        /// <summary>Whether the role has the permission: its own setting, else its default.</summary>
        public virtual async Task<bool> IsGrantedAsync(TRole role, string permissionName)
        {
            // Reads the setting from the repository on each call and ignores the permission's
            // multi-tenancy sides and feature dependency; the real manager checks both and answers
            // from a cached set of the role's granted permissions.
            var setting = await RolePermissionSettingRepository.FirstOrDefaultAsync(s => s.RoleId == role.Id && s.Name == permissionName);
            if (setting != null)
            {
                return setting.IsGranted;
            }

            return GrantsAllPermissionsByDefault(role) && PermissionManager.GetPermissionOrNull(permissionName) != null;
        }

        public virtual bool GrantsAllPermissionsByDefault(TRole role)
        {
            if (!role.IsStatic)
            {
                return false;
            }

            var side = role.TenantId.HasValue ? MultiTenancySides.Tenant : MultiTenancySides.Host;
            return RoleManagementConfig.StaticRoles.Any(r => r.RoleName == role.Name && r.Side == side && r.GrantAllPermissionsByDefault);
        }

        public virtual async Task<List<OrganizationUnit>> GetOrganizationUnitsAsync(TRole role)
        {
            var query = from ouRole in OrganizationUnitRoleRepository.GetAll()
                        join ou in OrganizationUnitRepository.GetAll() on ouRole.OrganizationUnitId equals ou.Id
                        where ouRole.RoleId == role.Id
                        select ou;

            return await AsyncQueryableExecuter.ToListAsync(query);
        }

        /// <summary>Links the role to the unit; both must exist (the role under the current tenant).</summary>
        public virtual async Task AddToOrganizationUnitAsync(int roleId, long organizationUnitId, int? tenantId)
        {
            if (await FindByIdAsync(roleId.ToString()) == null)
            {
                throw new EntityNotFoundException(typeof(TRole), roleId);
            }

            await OrganizationUnitRepository.GetAsync(organizationUnitId);
            if (await OrganizationUnitRoleRepository.FirstOrDefaultAsync(r => r.RoleId == roleId && r.OrganizationUnitId == organizationUnitId) != null)
            {
                return;
            }

            await OrganizationUnitRoleRepository.InsertAsync(new OrganizationUnitRole(tenantId, roleId, organizationUnitId));
            await UnitOfWorkManager.Current.SaveChangesAsync();
        }

        public virtual async Task RemoveFromOrganizationUnitAsync(int roleId, long organizationUnitId)
        {
            await OrganizationUnitRoleRepository.DeleteAsync(r => r.RoleId == roleId && r.OrganizationUnitId == organizationUnitId);
            await UnitOfWorkManager.Current.SaveChangesAsync();
        }
    }
}
