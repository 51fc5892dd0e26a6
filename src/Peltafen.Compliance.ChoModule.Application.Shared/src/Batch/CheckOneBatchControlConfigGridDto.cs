/*
 * Links a batch control to a grid config, with an optional grid config to copy from and two
 * nullable flags; the base Entity supplies an int Id.
 */
using Abp.Domain.Entities;
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Grids.Dto;

#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOneBatchControlConfigGridDto : Entity
{
    [Required]
    public long GridConfigId { get; set; }
    public long? CopyFromGridConfigId { get; set; }
    public long? ControlId { get; set; }
    public bool? IncluirBusquedasManuales { get; set; }
    public bool? SoloBusquedasManuales { get; set; }
    public CheckOneBatchControlConfigDto Control { get; set; }
    public GridConfigDto GridConfig { get; set; }
}
