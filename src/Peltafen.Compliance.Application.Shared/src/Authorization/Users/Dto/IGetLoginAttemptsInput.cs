/*
 * Input contract for querying login attempts: a text filter on top of ABP sorting.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Authorization.Users.Dto
{
    public interface IGetLoginAttemptsInput: ISortedResultRequest
    {
        string Filter { get; set; }
    }
}
