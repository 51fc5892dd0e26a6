/*
 * Id and name pair for an export configuration.
 */
namespace Peltafen.Compliance.Data.Export
{
    public class ExportConfigurationDto
    {
        public long Id { get; set; }

        public string Name { get; set; }
    }
}
