/*
 * Named Collection of DataSetColumn that adds no behaviour of its own.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.InfoServices
{
    public class DataSetColumnCollection : Collection<DataSetColumn>
    {
    }
}
