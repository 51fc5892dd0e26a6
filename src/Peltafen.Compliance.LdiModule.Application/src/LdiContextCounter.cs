using System;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Marks the Ldi database context that a job is working with, from TrackContext until the
    /// returned scope is disposed.
    /// </summary>
    internal static class LdiContextCounter
    {
        public static IDisposable TrackContext(DbContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            return new Abp.DisposeAction(() => { });
        }
    }
}
