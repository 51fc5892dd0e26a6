/*
 * Holds one long text value under a string key. Other DTOs refer to it through their *Id fields.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.RoModule.Universal
{
    public class RoClobDataDto : EntityDto<string> // Id
    {
        public string Data { get; set; }
    }
}
