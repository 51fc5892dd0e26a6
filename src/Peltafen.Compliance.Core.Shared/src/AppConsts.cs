using System;

namespace Peltafen.Compliance
{
    public static class AppConsts
    {
        /// <summary>
        /// How long a file attached to a notification (a job's error report or output) is kept,
        /// counted from the day it was made.
        /// </summary>
        public static readonly TimeSpan NotificationAttachmentExpiration = TimeSpan.FromDays(30);
    }
}
