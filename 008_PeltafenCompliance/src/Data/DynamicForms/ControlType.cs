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
        Select
    }
}
