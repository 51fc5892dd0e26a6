/*
 * Serializable job arguments for a batch evaluation run, adding plan, NSE flag, info count and
 * total to JobArgs.
 */
using System;
using Peltafen.Compliance.Agent;

#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

[Serializable]
public class CheckOneExecuteBatchEvaluationArgs : JobArgs
{
    public bool InlcuirNSE { get; set; }
    public string Plan { get; set; }
    public int? CantidadElementosInfo { get; set; }
    public int TotalToProcess { get; set; }
}
