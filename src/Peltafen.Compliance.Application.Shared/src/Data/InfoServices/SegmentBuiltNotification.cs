/*
 * Wraps the Segment handed to the SegmentBuilt callback. It is set only in the constructor.
 */
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.Data.InfoServices
{
    public class SegmentBuiltNotification
    {
        public SegmentBuiltNotification(Segment segment)
        {
            Segment = segment;
        }
        public Segment Segment { get; private set; }
    }
}
