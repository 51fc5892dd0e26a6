/*
 * Contract for writing a list of import user rows to a file returned as a FileDto.
 */
using System.Collections.Generic;
using Peltafen.Compliance.Authorization.Users.Importing.Dto;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Authorization.Users.Importing
{
    public interface IInvalidUserExporter
    {
        FileDto ExportToFile(List<ImportUserDto> userListDtos);
    }
}
