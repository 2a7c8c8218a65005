using System;

namespace GarraNor
{
    /// <summary>
    /// Base of the operations kept for a later run (PendingUpdate, PendingDownload).
    /// </summary>
    [Serializable]
    public abstract class PendingOperation
    {
    }
}
