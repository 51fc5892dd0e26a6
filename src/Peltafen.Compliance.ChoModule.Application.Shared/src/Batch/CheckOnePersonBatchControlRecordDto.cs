/*
 * One person's entry within a batch control record, with the person's name and identification, a
 * failure reason and a creation time. ControlRecordId links it to the record.
 */
using System;
using Abp.Application.Services.Dto;

#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOnePersonBatchControlRecordDto : EntityDto<long>
{
    public string PersonName { get; set; }
    public string PersonIdentification { get; set; }
    public long ControlRecordId { get; set; }
    public string FailureReason { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
