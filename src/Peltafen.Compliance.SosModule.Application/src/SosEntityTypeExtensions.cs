using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace Peltafen.Compliance.SosModule
{
    public static class SosEntityTypeExtensions
    {
        /// <summary>
        /// The table an entity type is mapped to: its [Table] name, else the type name.
        /// </summary>
        public static string GetEntityTableName(this Type entityType)
        {
            if (entityType == null)
                throw new ArgumentNullException(nameof(entityType));

            return entityType.GetCustomAttribute<TableAttribute>()?.Name ?? entityType.Name;
        }
    }
}
