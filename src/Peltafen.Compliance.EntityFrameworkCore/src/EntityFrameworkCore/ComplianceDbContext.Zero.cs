/*
 * Declares the sets for the ABP identity, tenancy, permission, setting, feature and organization
 * unit entities; no fluent settings for them appear in this file.
 */
using Abp.Application.Editions;
using Abp.Application.Features;
using Abp.Authorization;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Configuration;
using Abp.MultiTenancy;
using Abp.Organizations;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// Users, roles, tenants and the rest of the identity and settings tables.
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<User> Users { get; set; }

        public virtual DbSet<Role> Roles { get; set; }

        public virtual DbSet<Tenant> Tenants { get; set; }

        public virtual DbSet<Edition> Editions { get; set; }

        public virtual DbSet<UserRole> UserRoles { get; set; }

        public virtual DbSet<UserLoginAttempt> UserLoginAttempts { get; set; }

        /// <summary>
        /// RolePermissionSetting and UserPermissionSetting derive from PermissionSetting in ABP, so
        /// with all three sets EF maps them to one table and tells them apart by a discriminator.
        /// The same holds for the three feature setting sets below.
        /// </summary>
        public virtual DbSet<PermissionSetting> Permissions { get; set; }

        public virtual DbSet<RolePermissionSetting> RolePermissions { get; set; }

        public virtual DbSet<UserPermissionSetting> UserPermissions { get; set; }

        public virtual DbSet<Setting> Settings { get; set; }

        public virtual DbSet<FeatureSetting> FeatureSettings { get; set; }

        public virtual DbSet<EditionFeatureSetting> EditionFeatureSettings { get; set; }

        public virtual DbSet<TenantFeatureSetting> TenantFeatureSettings { get; set; }

        /// <summary>
        /// Its Depth column is made a computed column in OnModelCreatingWorkflows, and the dotted
        /// Code is split by the inbox query to find each unit's root.
        /// </summary>
        public virtual DbSet<OrganizationUnit> OrganizationUnits { get; set; }

        public virtual DbSet<UserOrganizationUnit> UserOrganizationUnits { get; set; }

        public virtual DbSet<OrganizationUnitRole> OrganizationUnitRoles { get; set; }
    }
}
