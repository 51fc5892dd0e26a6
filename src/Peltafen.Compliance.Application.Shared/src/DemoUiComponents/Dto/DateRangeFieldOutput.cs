/*
 * Returns a start date and an end date; nothing here checks their order.
 */
using System;

namespace Peltafen.Compliance.DemoUiComponents.Dto
{
    public class DateRangeFieldOutput
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
