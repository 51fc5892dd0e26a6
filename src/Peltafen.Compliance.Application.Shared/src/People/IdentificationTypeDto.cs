/*
 * An identification type reduced to its id and display name.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.People
{
    public class IdentificationTypeDto : EntityDto<long>
    {
        public string Name { get; set; }
    }
}
