/*
 * Carries the maximum input file errors setting as text, not as a number.
 */
namespace Peltafen.Compliance.Data.Settings
{
    public  class DataSettingsEditDto
    {

        public string MaxInputFileErrors { get; set; }
    }
}
