/*
 * Builds a user's display name by joining Name and Surname with a space and trimming, so a null
 * surname gives "Ann" rather than "Ann ".
 */
using AutoMapper;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Authorization.Users.Dto;

namespace Peltafen.Compliance
{
    internal class UserNameDtoValueResolver : IValueResolver<User, UserNameDto, string>
    {
        public string Resolve(User source, UserNameDto destination, string destMember, ResolutionContext context)
        {
            return (source.Name + " " + source.Surname).Trim();
        }
    }
}
