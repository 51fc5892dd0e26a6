/*
 * A tag: a string value with a long Id.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule
{
    public class TagDto : EntityDto<long>
    {
        public string Value { get; set; }
    }
}
