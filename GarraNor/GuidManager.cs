using System;

namespace GarraNor
{
    /// <summary>
    /// Names the folder that holds a local copy of a remote file. A synchronized copy lives in
    /// Storage/&lt;guid&gt;, a copy only opened in Storage/Temp/&lt;guid&gt;; the first letter of the name
    /// tells which. Names fit the stores' guidFolder nvarchar(36) column.
    /// </summary>
    public static class GuidManager
    {
        const string Synced = "s";
        const string NonSynced = "n";

        public static string GenSyncedGuid()
        {
            return Synced + Guid.NewGuid().ToString("N");
        }

        public static string GenNonSyncedGuid()
        {
            return NonSynced + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// False for null or "", which the stores give for a file with no local copy.
        /// </summary>
        public static bool IsSyncGuid(string guid)
        {
            return !string.IsNullOrEmpty(guid) && guid.StartsWith(Synced, StringComparison.Ordinal);
        }
    }
}
