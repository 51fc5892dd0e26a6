/*
 * Lists the kinds of input a configuration field can be.
 */
namespace Peltafen.Compliance.Agent.Configuration
{
    /// <summary>
    /// The attribute makes System.Text.Json write these values as their names rather than their
    /// numbers, so renaming a member changes the serialized form.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum InputType
    {
        Boolean = 0,
        Integer = 1,
        Multiline = 2,
        MultiOptionList = 3,
        PickList = 4,
        Radio = 5,
        String = 6,

        // Other input kinds the callers use.
        SearchableCombobox = 7
    }
}
