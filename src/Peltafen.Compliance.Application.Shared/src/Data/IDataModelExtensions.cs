using System;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Class with useful extension methods for IDataModel instances.
    /// </summary>
    public static class IDataModelExtensions
    {
        /// <summary>
        /// Returns the value for the specified column name with the specified type.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="model">The model.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns></returns>
        public static T As<T>(this IDataModel model, string propertyName)
        {
            // A null model throws before any lookup.
            if (model == null) throw new ArgumentNullException(nameof(model));
            // A missing column falls through to default(T) instead of throwing.
            if (model.HasColumn(propertyName))
            {
                object value = model[propertyName];
                // Null and DBNull both give default(T); for example, As<int> on DBNull returns 0.
                if ((value != null) && !(value is DBNull))
                {
                    try
                    {
                        // A plain unboxing cast, so a boxed int read as long fails and falls to
                        // the catch.
                        return (T)value;
                    }
                    catch
                    {
                    }
                }
            }

            // Reached for a missing column, a null or DBNull value, or a failed cast.
            return default(T);
        }

        /// <summary>
        /// Gets the value for the specified column name.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="model">The model.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>The value for the specified column name; otherwise the default value for <typeparamref name="T" />.</returns>
        public static T GetValueOrDefault<T>(this IDataModel model, string propertyName)
        {
            // A null model throws.
            if (model == null) throw new ArgumentNullException(nameof(model));
            // A missing column gives default(T).
            if (model.HasColumn(propertyName))
            {
                object value = model[propertyName];
                // No catch here, so a value of the wrong type throws InvalidCastException, whereas
                // As<T> would return the default.
                if ((value != null) && !(value is DBNull)) return (T)value;
            }

            return default(T);
        }
    }
}
