/*
 * Pairs a grid config's name with its id.
 */
#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOneGridList
{
    public string gridConfigName { get; set; }
    public long gridConfigId { get; set; }
}
