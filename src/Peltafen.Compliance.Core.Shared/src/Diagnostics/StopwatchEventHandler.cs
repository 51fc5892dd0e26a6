/*
 * Event-handler delegate that takes a sender and StopwatchEventArgs and returns nothing.
 */
namespace Peltafen.Compliance.Diagnostics
{
    public delegate void StopwatchEventHandler(
        object sender, StopwatchEventArgs e
        );
}
