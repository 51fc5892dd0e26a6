/*
 * Reads a column as T; DBNull gives default(T), otherwise the boxed value is unboxed, so T must
 * match the stored type.
 */
using System.Data;

namespace Peltafen.Compliance
{
    public static class DataReaderExtensions
    {
        public static T GetValueOrDefault<T>(this IDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
                return default(T);

            return (T) reader.GetValue(index);
        }
    }
}
