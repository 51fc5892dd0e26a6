// Stand-in for the Abp.ZeroCore package (not served here): the AddAbpXxx<T>() methods that register the application's own managers and stores
// in place of the Abp ones (T under its own type, the Abp base type and the Identity/Abp interface).
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Identity;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Every method here goes through RegisterAs, which removes earlier registrations of the same
    /// types before adding its own. The Abp package only adds scoped registrations, so earlier ones
    /// stay in place behind the last.
    /// </summary>
    public static class AbpIdentityBuilderExtensions
    {
        public static AbpIdentityBuilder AddAbpUserStore<TUserStore>(this AbpIdentityBuilder builder)
            where TUserStore : class
        {
            AbpZeroServiceCollectionExtensions.RegisterAs(builder.Services, typeof(TUserStore),
                typeof(AbpUserStore<,>).MakeGenericType(builder.RoleType, builder.UserType),
                typeof(IUserStore<>).MakeGenericType(builder.UserType));
            return builder;
        }

        public static AbpIdentityBuilder AddAbpRoleStore<TRoleStore>(this AbpIdentityBuilder builder)
            where TRoleStore : class
        {
            AbpZeroServiceCollectionExtensions.RegisterAs(builder.Services, typeof(TRoleStore),
                typeof(AbpRoleStore<,>).MakeGenericType(builder.RoleType, builder.UserType),
                typeof(IRoleStore<>).MakeGenericType(builder.RoleType));
            return builder;
        }

        public static AbpIdentityBuilder AddAbpUserManager<TUserManager>(this AbpIdentityBuilder builder)
            where TUserManager : class
        {
            AbpZeroServiceCollectionExtensions.RegisterAs(builder.Services, typeof(TUserManager),
                typeof(AbpUserManager<,>).MakeGenericType(builder.RoleType, builder.UserType),
                typeof(UserManager<>).MakeGenericType(builder.UserType));
            return builder;
        }

        public static AbpIdentityBuilder AddAbpRoleManager<TRoleManager>(this AbpIdentityBuilder builder)
            where TRoleManager : class
        {
            AbpZeroServiceCollectionExtensions.RegisterAs(builder.Services, typeof(TRoleManager),
                typeof(AbpRoleManager<,>).MakeGenericType(builder.RoleType, builder.UserType),
                typeof(RoleManager<>).MakeGenericType(builder.RoleType));
            return builder;
        }

        public static AbpIdentityBuilder AddAbpTenantManager<TTenantManager>(this AbpIdentityBuilder builder)
            where TTenantManager : class
        {
            AbpZeroServiceCollectionExtensions.RegisterAs(builder.Services, typeof(TTenantManager),
                typeof(AbpTenantManager<,>).MakeGenericType(builder.TenantType, builder.UserType));
            return builder;
        }

        public static AbpIdentityBuilder AddAbpEditionManager<TEditionManager>(this AbpIdentityBuilder builder)
            where TEditionManager : class
        {
            // Unlike the Abp package, which also makes AbpEditionManager resolve to
            // TEditionManager, this stub registers TEditionManager only under its own type.
            AbpZeroServiceCollectionExtensions.RegisterAs(builder.Services, typeof(TEditionManager));
            return builder;
        }

        public static AbpIdentityBuilder AddAbpLogInManager<TLogInManager>(this AbpIdentityBuilder builder)
            where TLogInManager : class
        {
            AbpZeroServiceCollectionExtensions.RegisterAs(builder.Services, typeof(TLogInManager),
                typeof(AbpLogInManager<,,>).MakeGenericType(builder.TenantType, builder.RoleType, builder.UserType));
            return builder;
        }

        public static AbpIdentityBuilder AddPermissionChecker<TPermissionChecker>(this AbpIdentityBuilder builder)
            where TPermissionChecker : class
        {
            AbpZeroServiceCollectionExtensions.RegisterAs(builder.Services, typeof(TPermissionChecker),
                typeof(PermissionChecker<,>).MakeGenericType(builder.RoleType, builder.UserType),
                typeof(IPermissionChecker));
            return builder;
        }

        public static AbpIdentityBuilder AddFeatureValueStore<TFeatureValueStore>(this AbpIdentityBuilder builder)
            where TFeatureValueStore : class
        {
            AbpZeroServiceCollectionExtensions.RegisterAs(builder.Services, typeof(TFeatureValueStore),
                typeof(AbpFeatureValueStore<,>).MakeGenericType(builder.TenantType, builder.UserType),
                typeof(IFeatureValueStore));
            return builder;
        }
    }
}
