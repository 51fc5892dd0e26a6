/*
 * Holds three flags (StopProcess, MaximoPorSuperar, MaximoSuperado) and three counts
 * (ConsulasTope, CantConsultas, PeopleToProcess) as one int-keyed Entity.
 */
using Abp.Domain.Entities;

#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOneSuscriptionAlertDto : Entity
{
    public bool StopProcess { get; set; }
    public bool MaximoPorSuperar { get; set; }
    public bool MaximoSuperado { get; set; }
    public int ConsulasTope { get; set; }
    public int CantConsultas { get; set; }
    public int PeopleToProcess { get; set; }
}
