using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Organizations;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Peltafen.Compliance.Authorization.Roles;

namespace Peltafen.Compliance.Authorization.Users
{
    public class UserManager : AbpUserManager<Role, User>
    {
        public UserManager(
            RoleManager roleManager,
            UserStore store,
            IOptions<IdentityOptions> optionsAccessor,
            IPasswordHasher<User> passwordHasher,
            IEnumerable<IUserValidator<User>> userValidators,
            IEnumerable<IPasswordValidator<User>> passwordValidators,
            ILookupNormalizer keyNormalizer,
            IdentityErrorDescriber errors,
            IServiceProvider services,
            ILogger<UserManager<User>> logger,
            IPermissionManager permissionManager,
            IUnitOfWorkManager unitOfWorkManager,
            IIocResolver iocResolver,
            IRepository<UserPermissionSetting, long> userPermissionSettingRepository,
            IRepository<OrganizationUnit, long> organizationUnitRepository,
            IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository)
            : base(
                roleManager,
                store,
                optionsAccessor,
                passwordHasher,
                userValidators,
                passwordValidators,
                keyNormalizer,
                errors,
                services,
                logger,
                permissionManager,
                unitOfWorkManager,
                iocResolver,
                userPermissionSettingRepository,
                organizationUnitRepository,
                userOrganizationUnitRepository)
        {
        }

        /// <summary>
        /// The admin user of the current tenant (or of the host), or null.
        /// </summary>
        public virtual Task<User> GetAdminAsync()
        {
            // The lookup is by the fixed admin user name, within the tenant filter in force.
            return FindByNameAsync(AbpUserBase.AdminUserName);
        }

        /// <summary>
        /// A random password meeting the password options (length, digit, lower and upper case,
        /// non-alphanumeric).
        /// </summary>
        public virtual Task<string> CreateRandomPassword()
        {
            // These sets leave out l, I, O, 0 and 1. Symbols are used only for the
            // non-alphanumeric rule.
            const string lower = "abcdefghijkmnopqrstuvwxyz";
            const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
            const string digits = "23456789";
            const string symbols = "!@#$%&*?";

            var password = Options.Password;
            var chars = new List<char>();

            // One character of each required class goes in first, so each rule holds whatever
            // filler follows.
            if (password.RequireLowercase)
            {
                chars.Add(Pick(lower));
            }

            if (password.RequireUppercase)
            {
                chars.Add(Pick(upper));
            }

            if (password.RequireDigit)
            {
                chars.Add(Pick(digits));
            }

            if (password.RequireNonAlphanumeric)
            {
                chars.Add(Pick(symbols));
            }

            // The filler never includes symbols.
            var all = lower + upper + digits;
            // It adds characters until the password has at least max(RequiredLength, 10)
            // characters and RequiredUniqueChars distinct ones. For example, RequiredLength 6
            // still gives 10 characters.
            while (chars.Count < Math.Max(password.RequiredLength, 10) || chars.Distinct().Count() < password.RequiredUniqueChars)
            {
                chars.Add(Pick(all));
            }

            // The shuffle uses random keys so the required characters are not always at the front.
            return Task.FromResult(new string(chars.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray()));
        }

        private static char Pick(string chars)
        {
            // GetInt32 gives a uniform index in [0, chars.Length) from the cryptographic
            // generator.
            return chars[RandomNumberGenerator.GetInt32(chars.Length)];
        }
    }
}
