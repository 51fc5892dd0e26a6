/*
 * Guards for ids: EnsureTenantId, an extension on int?, and the plain static EnsureUserId throw
 * ArgumentException when the id is null, zero or negative, so a tenantId of 0 throws.
 */
using System;

namespace Peltafen.Compliance
{
    public static class ThrowHelper
    {
        #region MultiTenant

        public static void EnsureTenantId(this int? tenantId)
        {
            if (tenantId == null || tenantId <= 0)
                throw new ArgumentException("Missing required TenantId!");
        }

        public static void EnsureUserId(long? userId)
        {
            if (userId == null || userId <= 0)
                throw new ArgumentException("Missing required UserId!");
        }

        #endregion
    }
}
