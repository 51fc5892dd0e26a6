/*
 * Event data carrying an elapsed time in milliseconds, fixed at construction and read-only after.
 */
using System;

namespace Peltafen.Compliance.Diagnostics
{
    public class StopwatchEventArgs : EventArgs
    {
        public StopwatchEventArgs(long elapsedMilliseconds)
        {
            ElapsedMilliseconds = elapsedMilliseconds;
        }

        public long ElapsedMilliseconds { get; }
    }
}
