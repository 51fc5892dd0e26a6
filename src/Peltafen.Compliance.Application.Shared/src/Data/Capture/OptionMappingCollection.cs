/*
 * Named Collection of OptionMapping, the type of ColumnMapping.OptionsMappings.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.Capture
{
    public class OptionMappingCollection : Collection<OptionMapping>
    { }
}
