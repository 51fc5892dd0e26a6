/*
 * Carries a single date value back to a caller as an output object.
 */
using System;

namespace Peltafen.Compliance.DemoUiComponents.Dto
{
    public class DateFieldOutput
    {
        public DateTime Date { get; set; }
    }
}
