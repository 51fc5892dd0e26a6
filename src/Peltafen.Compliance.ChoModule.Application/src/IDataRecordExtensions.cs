/*
 * Reads a reader column, mapping database null to default(T), e.g. 0 for int.
 */
namespace Peltafen.Compliance.ChoModule
{
    public static class IDataRecordExtensions
    {
        public static T GetValueOrDefault<T>(this System.Data.IDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return default(T);
            }

            // Cast only, no conversion: a long column read as int throws.
            return (T)reader.GetValue(index);
        }
    }
}
