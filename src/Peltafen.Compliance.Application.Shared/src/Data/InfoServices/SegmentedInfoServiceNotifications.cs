/*
 * Holds the SegmentBuilt callback. By default it is a no-op that returns a completed task, so
 * callers can await it even when it was never set.
 */
using System;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Data.InfoServices
{
    public class SegmentedInfoServiceNotifications
    {
        public SegmentedInfoServiceNotifications()
        {
            SegmentBuilt = n => Task.FromResult(0);
        }

        public Func<SegmentBuiltNotification, Task> SegmentBuilt { get; set; }
    }
}
