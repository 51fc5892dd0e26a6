namespace Peltafen.Compliance.Data.DynamicForms
{
    /// <summary>
    /// Represents a form control type
    /// </summary>
    public enum ControlType
    {
        /// <summary>
        /// TextBox is zero, so an unset control type reads as TextBox.
        /// </summary>
        TextBox,
        TextArea,
        Numeric,
        Date,
        Check,
        Select,

        // The names DynamicFormHelpers uses for the same kinds of control.
        SingleLineOfText = TextBox,
        MultiLineOfText = TextArea,
        Number = Numeric,
        YesNo = Check,
        SingleSelect = Select
    }
}
