/*
 * Contract for writing user list rows to a file and for producing an example file, both returned
 * as FileDto.
 */
using System.Collections.Generic;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Authorization.Users.Exporting
{
    public interface IUserListExcelExporter
    {
        FileDto ExportToFile(List<UserListDto> userListDtos);
        FileDto ExportExample();
    }
}
