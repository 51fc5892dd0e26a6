/*
 * Input carrying a text and a date, both set by the caller.
 */
using System;

namespace Peltafen.Compliance.DemoUiComponents.Dto
{
    public class SendAndGetDateWithTextInput
    {
        public string Text { get; set; }
        public DateTime Date { get; set; }
    }
}
