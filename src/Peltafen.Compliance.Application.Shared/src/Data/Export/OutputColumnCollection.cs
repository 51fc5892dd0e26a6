/*
 * Named Collection of OutputColumn, the type of ExportConfigurationBase.Columns.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.Export
{
    public class OutputColumnCollection : Collection<OutputColumn>
    { }
}
