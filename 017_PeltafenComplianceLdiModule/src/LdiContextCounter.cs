using System;
using System.Threading;
using Microsoft.EntityFrameworkCore;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Counts the Ldi database contexts that a job is working with at the moment: a context counts
    /// from TrackContext until the returned scope is disposed.
    /// </summary>
    internal static class LdiContextCounter
    {
        private static int _count;

        public static IDisposable TrackContext(DbContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            Interlocked.Increment(ref _count);
            return new Abp.DisposeAction(() => Interlocked.Decrement(ref _count));
        }
    }
}
