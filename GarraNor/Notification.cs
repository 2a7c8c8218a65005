/*
 * An immutable record of one sync event: which item (by relative name), on which account, when,
 * and with what status. The constructor sets every value once, and each has only a private setter.
 */
using System;

namespace GarraNor
{
    /// <summary>
    /// One notification of a sync run, handed to SyncCompleted's handlers.
    /// </summary>
    public class Notification
    {
        public Notification(string relativeName, StorageProvider provider, DateTime time, NotificationStatus status)
        {
            RelativeName = relativeName;
            Provider = provider;
            Time = time;
            Status = status;
        }

        public string RelativeName { get; private set; }

        public StorageProvider Provider { get; private set; }

        public DateTime Time { get; private set; }

        public NotificationStatus Status { get; private set; }
    }
}
