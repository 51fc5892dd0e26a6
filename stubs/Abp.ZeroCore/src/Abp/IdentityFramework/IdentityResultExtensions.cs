// Stand-in for the Abp.ZeroCore package (not served here): IdentityResult.CheckErrors: throws a UserFriendlyException listing the errors of a failed result.
using System.Linq;
using Abp.Localization;
using Abp.UI;
using Microsoft.AspNetCore.Identity;

namespace Abp.IdentityFramework
{
    public static class IdentityResultExtensions
    {
        /// <summary>Identity's error texts are already localized by its IdentityErrorDescriber.</summary>
        public static void CheckErrors(this IdentityResult identityResult, ILocalizationManager localizationManager)
        {
            if (identityResult.Succeeded)
            {
                return;
            }

            throw new UserFriendlyException(string.Join(" ", identityResult.Errors.Select(e => e.Description)));
        }
    }
}
