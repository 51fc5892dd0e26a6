/*
 * Named Collection of ColumnMapping, the type of ApiImportConfiguration.ColumnMappings.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.Capture
{
    public class ColumnMappingCollection : Collection<ColumnMapping>
    { }
}
