/*
 * Input contract for querying users, adding to ABP sorting a text filter, permission names, a role
 * id that may be null and a flag for locked users only.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;

namespace Peltafen.Compliance.Authorization.Users.Dto
{
    public interface IGetUsersInput: ISortedResultRequest
    {
        string Filter { get; set; }
        List<string> Permissions { get; set; }
        int? Role { get; set; }
        bool OnlyLockedUsers { get; set; }
    }
}
