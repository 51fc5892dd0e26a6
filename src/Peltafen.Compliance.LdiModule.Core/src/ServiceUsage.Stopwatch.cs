using Peltafen.Compliance.Diagnostics;

namespace Peltafen.Compliance.LdiModule;

/// <summary>
/// Handlers that a search engine's stopwatch events are wired to, each recording one duration of
/// the request in milliseconds.
/// </summary>
public partial class ServiceUsage
{
	public void OnProcessingStopwatchEvent(object sender, StopwatchEventArgs e)
	{
		this.PreparationDuration = e.ElapsedMilliseconds;
	}

	public void OnGatewayStopwatchEvent(object sender, StopwatchEventArgs e)
	{
		this.GatewayDuration = e.ElapsedMilliseconds;
	}

	public void OnOperationStopwatchEvent(object sender, StopwatchEventArgs e)
	{
		this.ProcessDuration = e.ElapsedMilliseconds;
	}
}
