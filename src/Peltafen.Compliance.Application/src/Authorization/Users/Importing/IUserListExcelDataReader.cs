/*
 * Contract for reading user rows from the raw bytes of an Excel file; ITransientDependency makes
 * ABP register implementations as transient.
 */
using Abp.Dependency;
using System.Collections.Generic;
using Peltafen.Compliance.Authorization.Users.Importing.Dto;

namespace Peltafen.Compliance.Authorization.Users.Importing
{
    public interface IUserListExcelDataReader: ITransientDependency
    {
        List<ImportUserDto> GetUsersFromExcel(byte[] fileBytes);
    }
}
